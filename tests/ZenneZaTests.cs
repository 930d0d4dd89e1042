/*
 * Checks the BLE dongle layer: event parsing, command building, the serial read path and small
 * helpers. Event builds a dongle event: 04 FF, a length of the rest plus three, the event code low
 * byte first, a zero status, then the rest. The serial test joins two pseudo-terminals with socat
 * and writes events to one end. Whole and split writes must both reach handlers that need no
 * thread switch.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DaldeDor;
using SerialEventsStandIn;
using ZenneZa;
using Xunit;

namespace Tests
{
    public class ZenneZaTests
    {
        private static byte[] Event(int code, params byte[] rest)
        {
            return new byte[] { 0x04, 0xFF, (byte)(rest.Length + 3), (byte)code, (byte)(code >> 8), 0x00 }.Concat(rest).ToArray();
        }

        [Fact]
        public void BaseObjcsParsesDongleEvents()
        {
            BlueToothBaseObjcs found = new BlueToothBaseObjcs(Found("Gauge-1"));
            Assert.Equal(BlueCmdCode.DeviceInformation, found.Event);
            Assert.Equal("Gauge-1", found.DevName);
            Assert.Equal("0C:1A:10:00:00:01", found.DevAddress);

            // The handle 0x14 sits after three leading bytes, and everything after the handle is
            // the notified value.
            BlueToothBaseObjcs notification = new BlueToothBaseObjcs(Event(0x051B, 0x00, 0x00, 0x05, 0x14, 0x00, 0xAA, 0x0B, 0x02));
            Assert.Equal(BlueCmdCode.HandleValueNotification, notification.Event);
            Assert.Equal(0x14, notification.Handle);
            Assert.Equal(new byte[] { 0xAA, 0x0B, 0x02 }, notification.DataValue);

            // Handle-and-UUID pairs from Data offset 4; the one with UUID FFF1 is the write handle.
            BlueToothBaseObjcs info = new BlueToothBaseObjcs(Event(0x0505, 0x00, 0x00, 0x0A, 0x01, 0x11, 0x00, 0x02, 0x29, 0x12, 0x00, 0xF1, 0xFF));
            Assert.Equal(BlueCmdCode.FindInfoRsp, info.Event);
            Assert.Equal(0x12, info.writeHandle);

            // Three bytes hold no code, so the event stays None and Data is empty rather than
            // null.
            BlueToothBaseObjcs tooShort = new BlueToothBaseObjcs(new byte[] { 0x04, 0xFF, 0x03 });
            Assert.Equal(BlueCmdCode.None, tooShort.Event);
            Assert.Empty(tooShort.Data);
        }

        [Fact]
        public void CommandsCarryAddressAndHandle()
        {
            // The address is written in reverse byte order, so 0C:1A:10:00:00:01 ends the command
            // as 01 00 00 10 1A 0C.
            Assert.Equal(new byte[] { 0x01, 0x09, 0xFE, 0x09, 0, 0, 0, 0x01, 0x00, 0x00, 0x10, 0x1A, 0x0C }, BlueToothCMD.Connect("0C:1A:10:00:00:01"));
            Assert.Null(BlueToothCMD.Connect(""));
            // The length byte is four plus the payload, here six.
            Assert.Equal(new byte[] { 0x01, 0x92, 0xFD, 0x06, 0x00, 0x00, 0x12, 0x00, 0xAA, 0x05 }, BlueToothCMD.SendBytes(new byte[] { 0xAA, 0x05 }, 0x12));
            // Connection handle 0, then the write handle low byte first.
            Assert.Equal(new byte[] { 0x01, 0x92, 0xFD, 0x05, 0x00, 0x00, 0x15, 0x01, 0xAA }, BlueToothCMD.SendBytes(new byte[] { 0xAA }, 0x115));
        }

        private static byte[] Found(string name)
        {
            // The six bytes after the first three are the address in reverse order. The name
            // follows in ASCII.
            return Event(0x060D, new byte[] { 0x04, 0x00, 0x01, 0x00, 0x00, 0x10, 0x1A, 0x0C, 0xC5, 9, 8, 0x09 }.Concat(Encoding.ASCII.GetBytes(name)).ToArray());
        }

        [Fact]
        public void EventsSplitOrJoinedInReadsReachPlainHandlers()
        {
            // Links left by an earlier run may point at another pseudo-terminal by now.
            File.Delete("/tmp/ble-host");
            File.Delete("/tmp/ble-dongle");
            // Each link stays valid only while socat runs, which is why it is killed in finally.
            Process socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=/tmp/ble-host,raw,echo=0 PTY,link=/tmp/ble-dongle,raw,echo=0") { UseShellExecute = false });
            try
            {
                while (!File.Exists("/tmp/ble-host") || !File.Exists("/tmp/ble-dongle")) Thread.Sleep(50);
                BlueTooth ble = new BlueTooth();
                List<string> seen = new List<string>();
                // Handlers that need no thread switch, as a console program's.
                ble.DiscoveryChanged += (sender, name, address) => { lock (seen) seen.Add(name); };
                ble.EventChanged += (sender, bleEvent, status) => { lock (seen) seen.Add(bleEvent.ToString()); };
                ble.Port.PortName = "/tmp/ble-host";
                ble.Port.Open();
                SerialEvents.Watch(() => new object[] { ble });
                using (SerialPort dongle = new SerialPort("/tmp/ble-dongle"))
                {
                    dongle.Open();
                    // The two discovery events go in one write to check that joined events are
                    // split apart.
                    byte[] found = Found("Gauge-1").Concat(Found("Gauge-2")).ToArray(), done = Event(0x0601, 0x02);
                    dongle.Write(found, 0, found.Length);
                    Thread.Sleep(300);
                    // The discovery-done event is split after four bytes, with pauses between
                    // writes, so that it arrives in two reads and must be reassembled.
                    dongle.Write(done, 0, 4);
                    Thread.Sleep(300);
                    dongle.Write(done, 4, done.Length - 4);
                    Thread.Sleep(500);
                }
                ble.ColseDev();
                // The handlers add under the same lock, since they can run on the reading thread.
                lock (seen) Assert.Equal(new[] { "Gauge-1", "DeviceInformation", "Gauge-2", "DeviceInformation", "DeviceDiscoveryDone" }, seen);
            }
            finally { socat.Kill(); }
        }

        [Fact]
        public void TraceListenerAppendsToItsFile()
        {
            const string log = @"d:\TelviZa 3442.log";
            // The earlier contents are kept so that only this run's appended text is compared.
            string before = File.Exists(log) ? File.ReadAllText(log) : "";
            MyTraceListener listener = new MyTraceListener();
            listener.Write("first;");
            listener.Write("second;");
            // WriteLine is expected to add nothing to the file.
            listener.WriteLine("dropped");
            Assert.Equal(before + "first;second;", File.ReadAllText(log));
        }

        /// <summary>
        /// Pack = 1 keeps Status directly after Code, giving three bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Header
        {
            public ushort Code;
            public byte Status;
        }

        [Fact]
        public void BytesToStructReadsFromTheGivenOffset()
        {
            // Offset 1 skips 0xFF. The bytes 34 12 give 0x1234 and the next byte gives Status 7.
            Header header = (Header)Tools.BytesToStruct(new byte[] { 0xFF, 0x34, 0x12, 0x07 }, typeof(Header), 1);
            Assert.Equal(0x1234, header.Code);
            Assert.Equal(7, header.Status);
        }

        [Fact]
        public void ByteToHexEndsEveryByteWithTheSeparator()
        {
            byte[] bytes = { 0x0A, 0xFF };
            // The default separator is a space. Each byte is followed by it, including the last,
            // and an empty array gives an empty string.
            Assert.Equal(new[] { "0A FF ", "0A:FF:", "0A FF ", "0A,FF,", "" },
                new[] { Tools.ByteToHex(bytes), Tools.ByteToHex(bytes, ":"), Silabser.ByteToHex(bytes), Silabser.ByteToHex(bytes, ","), Silabser.ByteToHex(new byte[0]) });
        }
    }
}
