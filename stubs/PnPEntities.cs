// Stand-in for the machine's Plug and Play devices, as WMI's Win32_PnPEntity table shows them: a
// test plugs, unplugs and changes devices, and every started watcher gets the event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace Stubs
{
    public static class PnPEntities
    {
        private static readonly object locker = new object();
        private static readonly Dictionary<string, Dictionary<string, object>> table = new Dictionary<string, Dictionary<string, object>>();
        private static readonly List<ManagementEventWatcher> watchers = new List<ManagementEventWatcher>();

        public static void Plug(string deviceId, Guid classGuid, uint configManagerErrorCode)
        {
            Change("__InstanceCreationEvent", deviceId, new Dictionary<string, object>
            {
                { "DeviceID", deviceId },
                { "ClassGuid", classGuid.ToString("B") },
                { "ConfigManagerErrorCode", configManagerErrorCode },
            });
        }

        public static void Unplug(string deviceId) => Change("__InstanceDeletionEvent", deviceId, null);

        public static void SetErrorCode(string deviceId, uint configManagerErrorCode)
        {
            lock (locker)
            {
                var entity = new Dictionary<string, object>(table[deviceId]) { ["ConfigManagerErrorCode"] = configManagerErrorCode };
                Change("__InstanceModificationEvent", deviceId, entity);
            }
        }

        public static uint GetErrorCode(string deviceId)
        {
            lock (locker)
                return (uint)table[deviceId]["ConfigManagerErrorCode"];
        }

        /// <summary>
        /// Removes every device without raising events.
        /// </summary>
        public static void Clear()
        {
            lock (locker)
                table.Clear();
        }

        internal static ManagementBaseObject[] Get()
        {
            lock (locker)
                return table.Values.Select(e => new ManagementBaseObject("Win32_PnPEntity", e)).ToArray();
        }

        internal static void Watch(ManagementEventWatcher watcher, bool started)
        {
            lock (locker)
            {
                watchers.Remove(watcher);
                if (started) watchers.Add(watcher);
            }
        }

        /// <summary>
        /// Changes the table and hands the event to each watcher on the thread pool, as WMI does.
        /// </summary>
        private static void Change(string eventClass, string deviceId, Dictionary<string, object> entity)
        {
            lock (locker)
            {
                var target = entity ?? table[deviceId];
                if (entity == null) table.Remove(deviceId);
                else table[deviceId] = entity;
                // The event holds only TargetInstance, while real WMI events also carry
                // TIME_CREATED, and a modification event PreviousInstance, so reading those here
                // throws.
                var newEvent = new ManagementBaseObject(eventClass, new Dictionary<string, object>
                {
                    { "TargetInstance", new ManagementBaseObject("Win32_PnPEntity", target) },
                });
                foreach (var watcher in watchers)
                    Task.Run(() => watcher.Raise(newEvent));
            }
        }
    }
}
