/*
 * IIS stand-in for Microsoft.Web.Administration, with only the members that IISManager and
 * MetTEAMUpdate use. It keeps its state where IIS keeps it: one applicationHost.config XML file
 * (sites with their bindings, application pools, and system.webServer sections per site under
 * <location path="...">), whose path the setting INSTALLERUTILITIES_IIS_CONFIG gives (default: IIS's
 * usual location). A ServerManager reads the file when made and CommitChanges writes it back.
 * Start and Stop take effect at once: the state="Started|Stopped" attribute of the site or pool is
 * written to the file straight away, so the next ServerManager, in this process or another, sees it.
 * Looking up a missing site or pool by name gives null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Started = 1,
        Stopped = 3
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    public class ServerManager
    {
        public const string ConfigSetting = "INSTALLERUTILITIES_IIS_CONFIG";
        private const string DefaultConfigPath = @"C:\Windows\System32\inetsrv\config\applicationHost.config";

        private readonly XDocument _document;

        internal static string ConfigPath => Environment.GetEnvironmentVariable(ConfigSetting) ?? DefaultConfigPath;

        public ServerManager()
        {
            _document = XDocument.Load(ConfigPath);
            XElement host = ConfigElement.Child(_document.Root, "system.applicationHost");
            Sites = new SiteCollection(ConfigElement.Child(host, "sites"));
            ApplicationPools = new ApplicationPoolCollection(ConfigElement.Child(host, "applicationPools"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges()
        {
            _document.Save(ConfigPath);
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document.Root);
        }
    }

    /// <summary>An object backed by one element of applicationHost.config.</summary>
    public abstract class ConfigElement
    {
        internal ConfigElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        internal string Attribute(string name) => (string)Element.Attribute(name);

        internal void SetAttribute(string name, object value) => Element.SetAttributeValue(name, value);

        /// <summary>The named child element, added when missing.</summary>
        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    /// <summary>A site or application pool: a name, and a run state kept in the file.</summary>
    public abstract class NamedStartable : ConfigElement
    {
        internal NamedStartable(XElement element) : base(element)
        {
        }

        public string Name => Attribute("name");

        public ObjectState State =>
            Attribute("state") == ObjectState.Stopped.ToString() ? ObjectState.Stopped : ObjectState.Started;

        public ObjectState Start() => SetState(ObjectState.Started);

        public ObjectState Stop() => SetState(ObjectState.Stopped);

        private ObjectState SetState(ObjectState state)
        {
            SetAttribute("state", state);
            XDocument stored = XDocument.Load(ServerManager.ConfigPath);
            XElement same = stored.Descendants(Element.Name)
                .First(e => e.Parent.Name == Element.Parent.Name && (string)e.Attribute("name") == Name);
            same.SetAttributeValue("state", state);
            stored.Save(ServerManager.ConfigPath);
            return state;
        }
    }

    public abstract class NamedCollection<T> : IEnumerable<T> where T : NamedStartable
    {
        private readonly XElement _parent;
        private readonly string _tag;
        private readonly Func<XElement, T> _create;

        internal NamedCollection(XElement parent, string tag, Func<XElement, T> create)
        {
            _parent = parent;
            _tag = tag;
            _create = create;
        }

        public T this[string name] => this.FirstOrDefault(item => item.Name == name);

        public IEnumerator<T> GetEnumerator() => _parent.Elements(_tag).Select(_create).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SiteCollection : NamedCollection<Site>
    {
        internal SiteCollection(XElement sites) : base(sites, "site", e => new Site(e))
        {
        }
    }

    public class ApplicationPoolCollection : NamedCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement pools) : base(pools, "add", e => new ApplicationPool(e))
        {
        }
    }

    public class Configuration
    {
        private readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        /// <summary>The section at sectionPath ("a/b/c") inside &lt;location path="locationPath"&gt;.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = _root.Elements("location").FirstOrDefault(e => (string)e.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                _root.Add(location);
            }
            XElement section = sectionPath.Split('/').Aggregate(location, ConfigElement.Child);
            return new ConfigurationSection(section);
        }
    }

    public class ConfigurationSection : ConfigElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public void SetAttributeValue(string attributeName, object value) => SetAttribute(attributeName, value);
    }
}
