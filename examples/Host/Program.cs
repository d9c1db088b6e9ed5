/*
 * Example host: plays the installer's part. Given a class name, a method name and the method's
 * arguments as strings, it creates the class through its public constructor (or calls the static
 * method), converts each string to the parameter's type, calls the method and prints what it
 * returns, then the value of each out parameter.
 *
 *   mono Host.exe <Class> <Method> [args...]     e.g. mono Host.exe WebConfig SetRegistrationEmail "/srv/site;a@b.c"
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace InstallerUtilities.Examples
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Host.exe <Class> <Method> [args...]");
                return 2;
            }

            Type type = typeof(AppConfig).Assembly.GetType("InstallerUtilities." + args[0], true);
            string[] given = args.Skip(2).ToArray();
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .First(m => m.Name == args[1] && m.GetParameters().Count(p => !p.IsOut) == given.Length);

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = parameters
                .Select((p, i) => p.IsOut ? null : Convert.ChangeType(given[i], p.ParameterType, CultureInfo.InvariantCulture))
                .ToArray();

            object target = method.IsStatic ? null : Activator.CreateInstance(type);
            object result = method.Invoke(target, values);

            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine(result);
            }
            foreach (ParameterInfo parameter in parameters.Where(p => p.IsOut))
            {
                Console.WriteLine(values[parameter.Position]);
            }
            return 0;
        }
    }
}
