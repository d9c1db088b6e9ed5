/*
 * IIS stand-in for Microsoft.Web.Administration: an application pool, its process model and its
 * periodic-restart settings, backed by the pool's <add> element of applicationHost.config (see
 * ServerManager.cs). Missing attributes read as IIS's defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ApplicationPool : NamedStartable
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public bool Enable32BitAppOnWin64
        {
            get => (bool?)Element.Attribute("enable32BitAppOnWin64") ?? false;
            set => SetAttribute("enable32BitAppOnWin64", value);
        }

        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(Child(Element, "processModel"));

        public ApplicationPoolRecycling Recycling => new ApplicationPoolRecycling(Child(Element, "recycling"));

        /// <summary>No worker processes run here: recycling leaves the configuration and state as they are.</summary>
        public ObjectState Recycle() => State;
    }

    public class ApplicationPoolProcessModel : ConfigElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            get => Attribute("identityType") == null
                ? ProcessModelIdentityType.ApplicationPoolIdentity
                : (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), Attribute("identityType"));
            set => SetAttribute("identityType", value);
        }

        public string UserName
        {
            get => Attribute("userName") ?? string.Empty;
            set => SetAttribute("userName", value);
        }

        public string Password
        {
            get => Attribute("password") ?? string.Empty;
            // This stub writes the value to the file as plain text, unlike IIS, which stores the
            // pool password encrypted in applicationHost.config.
            set => SetAttribute("password", value);
        }
    }

    public class ApplicationPoolRecycling : ConfigElement
    {
        internal ApplicationPoolRecycling(XElement element) : base(element)
        {
        }

        public ApplicationPoolPeriodicRestart PeriodicRestart => new ApplicationPoolPeriodicRestart(Child(Element, "periodicRestart"));
    }

    public class ApplicationPoolPeriodicRestart : ConfigElement
    {
        internal ApplicationPoolPeriodicRestart(XElement element) : base(element)
        {
        }

        /// <summary>IIS's default is 1740 minutes (1.05:00:00).</summary>
        public TimeSpan Time
        {
            get => TimeSpan.Parse(Attribute("time") ?? "1.05:00:00");
            set => SetAttribute("time", value.ToString());
        }

        public ScheduleCollection Schedule => new ScheduleCollection(Child(Element, "schedule"));
    }

    public class ScheduleCollection : IEnumerable<Schedule>
    {
        private readonly XElement _schedule;

        internal ScheduleCollection(XElement schedule)
        {
            _schedule = schedule;
        }

        public int Count => _schedule.Elements("add").Count();

        public Schedule Add(TimeSpan timeSpan)
        {
            var entry = new XElement("add", new XAttribute("value", timeSpan.ToString()));
            _schedule.Add(entry);
            return new Schedule(entry);
        }

        public void Clear() => _schedule.Elements("add").Remove();

        public IEnumerator<Schedule> GetEnumerator() => _schedule.Elements("add").Select(e => new Schedule(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Schedule : ConfigElement
    {
        internal Schedule(XElement element) : base(element)
        {
        }

        public TimeSpan Time => TimeSpan.Parse(Attribute("value"));
    }
}
