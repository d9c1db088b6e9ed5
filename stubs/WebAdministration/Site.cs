/*
 * IIS stand-in for Microsoft.Web.Administration: a site and its bindings, backed by the <site>
 * element of applicationHost.config (see ServerManager.cs).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Site : NamedStartable
    {
        internal Site(XElement element) : base(element)
        {
        }

        public BindingCollection Bindings => new BindingCollection(Child(Element, "bindings"));
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement _bindings;

        internal BindingCollection(XElement bindings)
        {
            _bindings = bindings;
        }

        public Binding CreateElement(string elementTagName) => new Binding(new XElement(elementTagName));

        public void Add(Binding binding) => _bindings.Add(binding.Element);

        public void Remove(Binding binding) => binding.Element.Remove();

        public IEnumerator<Binding> GetEnumerator() => _bindings.Elements("binding").Select(e => new Binding(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Binding : ConfigElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public string Protocol
        {
            get => Attribute("protocol");
            set => SetAttribute("protocol", value);
        }

        public string BindingInformation
        {
            get => Attribute("bindingInformation");
            set => SetAttribute("bindingInformation", value);
        }

        /// <summary>Kept in the file as hexadecimal text, as IIS does.</summary>
        public byte[] CertificateHash
        {
            get
            {
                string hex = Attribute("certificateHash") ?? string.Empty;
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            set => SetAttribute("certificateHash", BitConverter.ToString(value).Replace("-", string.Empty));
        }

        public string CertificateStoreName
        {
            get => Attribute("certificateStoreName");
            set => SetAttribute("certificateStoreName", value);
        }
    }
}
