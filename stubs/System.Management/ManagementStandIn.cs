// STAND-IN for System.Management (WMI), which Mono does not implement: only the members that
// usbMonitor and Silabser call. Its event watcher polls, every WITHIN interval, the device keys
// under HKLM\SYSTEM\CurrentControlSet\Enum\USB (Mono's registry, MONO_REGISTRY_PATH) and raises
// __InstanceCreationEvent / __InstanceDeletionEvent for Win32_USBControllerDevice instances whose
// Dependent names the device key that came or went.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    public class ManagementPath
    {
        public string ClassName { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal ManagementBaseObject(string className) { ClassPath = new ManagementPath { ClassName = className }; }
        public ManagementPath ClassPath { get; private set; }
        public object this[string propertyName]
        {
            // A property that was never set gives null in this stub, whereas System.Management
            // throws a ManagementException.
            get { object value; return properties.TryGetValue(propertyName, out value) ? value : null; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path argument is ignored here, unlike the real class, which keeps it as its Path.
        /// </summary>
        public ManagementScope(string path) { Options = new ConnectionOptions(); }
        public ConnectionOptions Options { get; private set; }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
            Condition = condition;
        }
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class ManagementEventWatcher
    {
        private const string UsbKey = @"SYSTEM\CurrentControlSet\Enum\USB";
        private readonly WqlEventQuery query;
        private Thread poller;
        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) { this.query = query; }

        public void Start()
        {
            if (poller != null) return;
            poller = new Thread(Poll);
            poller.IsBackground = true;
            poller.Start();
        }

        /// <summary>
        /// Stop only clears the field, so a poll that is already sleeping still raises its round of
        /// events; the real Stop cancels the subscription.
        /// </summary>
        public void Stop() { poller = null; }

        /// <summary>The USB device instances now in the registry; null when it can't be read this time.</summary>
        private static HashSet<string> UsbDeviceIds()
        {
            HashSet<string> ids = new HashSet<string>();
            lock (typeof(ManagementEventWatcher))
            {
                try
                {
                    // Not closed: Mono's registry closes a key for every open key of the same name,
                    // and the links keep theirs open.
                    RegistryKey usb = Registry.LocalMachine.OpenSubKey(UsbKey);
                    if (usb == null) return ids;
                    foreach (string device in usb.GetSubKeyNames())
                    {
                        RegistryKey deviceKey = usb.OpenSubKey(device);
                        if (deviceKey != null)
                            foreach (string instance in deviceKey.GetSubKeyNames())
                                ids.Add(("USB\\" + device + "\\" + instance).ToUpperInvariant());
                    }
                }
                catch (Exception) { return null; } // a key went while it was read
            }
            return ids;
        }

        private void Poll()
        {
            Match isa = Regex.Match(query.Condition ?? "", "ISA\\s+'(\\w+)'", RegexOptions.IgnoreCase);
            bool created = query.EventClassName == "__InstanceCreationEvent";
            // Only queries ISA 'Win32_USBControllerDevice' ever raise events in this stub; any
            // other query is accepted but stays silent, unlike WMI.
            if (!isa.Success || isa.Groups[1].Value != "Win32_USBControllerDevice") return;
            HashSet<string> known = UsbDeviceIds() ?? new HashSet<string>();
            Thread self = Thread.CurrentThread;
            while (poller == self)
            {
                Thread.Sleep(query.WithinInterval);
                HashSet<string> now = UsbDeviceIds();
                if (now == null) continue;
                foreach (string id in created ? now : known)
                {
                    if ((created ? known : now).Contains(id) || EventArrived == null) continue;
                    ManagementBaseObject target = new ManagementBaseObject("Win32_USBControllerDevice");
                    target["Dependent"] = "\\\\" + Environment.MachineName + "\\root\\cimv2:Win32_PnPEntity.DeviceID=\"" + id.Replace("\\", "\\\\") + "\"";
                    ManagementBaseObject newEvent = new ManagementBaseObject(query.EventClassName);
                    newEvent["TargetInstance"] = target;
                    EventArrived(this, new EventArrivedEventArgs(newEvent));
                }
                known = now;
            }
        }
    }
}
