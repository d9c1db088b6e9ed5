/*
 * Test helpers for the library's modal windows under Mono. A watcher thread closes every message box
 * that shows and records its caption and text, so that no test hangs on one and a test can check
 * the message. OnForm runs an action on a window of the given type once it shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InstallerUtilities.Localization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerUtilities.Tests
{
    internal static class Ui
    {
        private static readonly List<string> Shown = new List<string>();
        private static readonly HashSet<Form> Handled = new HashSet<Form>();

        static Ui()
        {
            new Thread(CloseMessageBoxes) { IsBackground = true }.Start();
        }

        /// <summary>Starts the watcher (once) and forgets the boxes shown so far.</summary>
        public static void Reset()
        {
            lock (Shown)
            {
                Shown.Clear();
            }
        }

        /// <summary>"caption: text" of each message box shown since Reset.</summary>
        public static string[] Messages
        {
            get
            {
                lock (Shown)
                {
                    return Shown.ToArray();
                }
            }
        }

        public static void AssertShown(string key, params object[] parms)
        {
            string expected = L.Instance.__(key, parms);
            Assert.True(Messages.Any(m => m.Contains(expected)),
                $"No message box with \"{expected}\"; shown: [{string.Join(" | ", Messages)}]");
        }

        public static void OnForm<T>(Action<T> action) where T : Form
        {
            new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    T form = OpenForms().OfType<T>().FirstOrDefault(f => f.Visible && f.IsHandleCreated);
                    if (form != null)
                    {
                        form.BeginInvoke(action, form);
                        return;
                    }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        private static Form[] OpenForms()
        {
            var forms = (ICollection)Application.OpenForms;
            var copy = new Form[forms.Count];
            try
            {
                forms.CopyTo(copy, 0);
            }
            catch (ArgumentException)
            {
                return new Form[0];
            }
            return copy.Where(f => f != null).ToArray();
        }

        private static void CloseMessageBoxes()
        {
            while (true)
            {
                Thread.Sleep(100);
                foreach (Form box in OpenForms().Where(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && !Handled.Contains(f)))
                {
                    Handled.Add(box);
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    lock (Shown)
                    {
                        Shown.Add(box.Text + ": " + text);
                    }
                    box.BeginInvoke((Action)box.Close);
                }
            }
        }
    }

    /// <summary>Each test starts with no message boxes recorded, and a folder of its own.</summary>
    public abstract class JobTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "iu-test-" + Guid.NewGuid().ToString("N"));

        protected JobTest()
        {
            Ui.Reset();
            Directory.CreateDirectory(Folder);
        }

        protected string PathIn(string name) => Path.Combine(Folder, name);

        public virtual void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
