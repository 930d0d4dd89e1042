using System;
using System.Threading;
using HidSharp;

namespace MyHID
{
    /// <summary>
    /// One HID device by its ids: output reports out, input reports in through DataChanged, read
    /// on a thread of its own.
    /// </summary>
    public class MyHidClass
    {
        public delegate void DataChangedEventHandler(object sender, byte[] databytes);
        public event DataChangedEventHandler DataChanged;
        private short pid;
        private short vid;
        private HidDevice device;
        private HidStream stream;

        public void setHIDPIV_VID(short pid, short vid)
        {
            this.pid = pid;
            this.vid = vid;
        }

        public bool HIDIsOpen
        {
            get { return stream != null; }
        }

        /// <summary>
        /// Opens the device with the set ids; false, not a throw, when there is none.
        /// </summary>
        public bool ConncetDevice()
        {
            if (stream != null) return true;
            try
            {
                HidStream opened;
                device = DeviceList.Local.GetHidDeviceOrNull((ushort)vid, (ushort)pid);
                if (device == null || !device.TryOpen(out opened)) return false;
                opened.ReadTimeout = Timeout.Infinite;
                stream = opened;
                Thread reader = new Thread(ReadReports);
                reader.IsBackground = true;
                reader.Start(opened);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Raises DataChanged with each input report less its report-ID byte, so byte 0 is the
        /// frame's first byte; ends when the stream closes or the device goes.
        /// </summary>
        private void ReadReports(object opened)
        {
            try
            {
                while (true)
                {
                    byte[] report = ((HidStream)opened).Read();
                    byte[] databytes = new byte[report.Length - 1];
                    Array.Copy(report, 1, databytes, 0, databytes.Length);
                    if (DataChanged != null) DataChanged(this, databytes);
                }
            }
            catch (Exception) { }
            if (stream == opened) Close();
        }

        public void Close()
        {
            HidStream closing = stream;
            stream = null;
            if (closing != null) closing.Close();
        }

        /// <summary>
        /// Sends the bytes as one output report (report ID 0), padded to the device's length.
        /// </summary>
        public void sendbytes(byte[] bytes)
        {
            if (stream == null) return;
            byte[] report = new byte[Math.Max(device.GetMaxOutputReportLength(), bytes.Length + 1)];
            Array.Copy(bytes, 0, report, 1, bytes.Length);
            stream.Write(report);
        }
    }
}
