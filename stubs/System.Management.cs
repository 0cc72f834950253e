// Stand-in for Windows' management service (WMI), which Mono leaves unimplemented: the members
// that the project calls, answered from the in-memory table of PnPEntities.cs.
using Stubs;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> properties;

        public ManagementPath ClassPath { get; }

        internal ManagementBaseObject(string className, IDictionary<string, object> properties)
        {
            ClassPath = new ManagementPath(className);
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementPath
    {
        public string ClassName { get; }

        internal ManagementPath(string className)
        {
            ClassName = className;
        }
    }

    /// <summary>
    /// Gives the Win32_PnPEntity table, whatever the query.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public IEnumerable<ManagementBaseObject> Get() => PnPEntities.Get();

        public void Dispose()
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; }

        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }
    }

    /// <summary>
    /// Once started, gets every creation, deletion and modification of the Win32_PnPEntity table.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(string query)
        {
        }

        public void Start() => PnPEntities.Watch(this, true);

        public void Dispose() => PnPEntities.Watch(this, false);

        internal void Raise(ManagementBaseObject newEvent) => EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
    }
}
