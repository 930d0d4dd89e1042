using System;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;

namespace usbMonitor
{
    /// <summary>
    /// Watches USB devices coming and going through WMI, and closes serial ports whose device is
    /// gone without throwing.
    /// </summary>
    public class USBMonitor
    {
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;

        /// <summary>
        /// Raises insert or remove for every Win32_USBControllerDevice created or deleted, polled
        /// by WMI every withinInterval; false when WMI can't be had.
        /// </summary>
        public bool AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            try
            {
                ManagementScope scope = new ManagementScope("root\\CIMV2");
                scope.Options.EnablePrivileges = true;
                if (usbInsertHandler != null) insertWatcher = Watch(scope, "__InstanceCreationEvent", withinInterval, usbInsertHandler);
                if (usbRemoveHandler != null) removeWatcher = Watch(scope, "__InstanceDeletionEvent", withinInterval, usbRemoveHandler);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static ManagementEventWatcher Watch(ManagementScope scope, string eventClass, TimeSpan withinInterval, EventArrivedEventHandler handler)
        {
            WqlEventQuery query = new WqlEventQuery(eventClass, withinInterval, "TargetInstance ISA 'Win32_USBControllerDevice'");
            ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query);
            watcher.EventArrived += handler;
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// The device behind the event's TargetInstance, with VID and PID parsed from its
        /// Dependent, e.g. ...DeviceID="USB\\VID_10C4&amp;PID_EA60\\0001"; empty when it names none.
        /// </summary>
        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e)
        {
            ManagementBaseObject target = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (target != null && target.ClassPath.ClassName == "Win32_USBControllerDevice")
            {
                Match match = Regex.Match(target["Dependent"] as string ?? "", "VID_([0-9A-F]{4}).PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    USBControllerDevice device = new USBControllerDevice();
                    device.VID = Convert.ToUInt16(match.Groups[1].Value, 16);
                    device.PID = Convert.ToUInt16(match.Groups[2].Value, 16);
                    return new USBControllerDevice[] { device };
                }
            }
            return new USBControllerDevice[0];
        }

        public void SafeDisconnect(SerialPort port)
        {
            SafeDisconnect(port, null);
        }

        /// <summary>
        /// Closes the port, swallowing the errors of a device already gone, and keeps the dead
        /// base stream's finalizer from throwing later.
        /// </summary>
        public void SafeDisconnect(SerialPort port, Stream baseStream)
        {
            if (port == null) return;
            try
            {
                if (baseStream == null && port.IsOpen) baseStream = port.BaseStream;
                if (port.IsOpen) port.Close();
            }
            catch (Exception) { }
            if (baseStream != null)
            {
                try { baseStream.Close(); } catch (Exception) { }
                GC.SuppressFinalize(baseStream);
            }
        }
    }

    /// <summary>
    /// A Win32_USBControllerDevice's device, by its USB ids.
    /// </summary>
    public class USBControllerDevice
    {
        public ushort VID;
        public ushort PID;
    }
}
