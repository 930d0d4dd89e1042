using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using _156Analysis;
using DaldeDor;
using DF_5000;
using df5000Analyze;
using MyHID;
using SerialEventsStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ReadAndSendComData as the window joins it, over each link, with the device stand-ins
    /// plugged in by the test and Mono's missing serial events raised by stubs/SerialEvents.
    /// </summary>
    public class LinkTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty sink.
        /// </summary>
        private readonly Sink sink = new Sink();

        private ReadAndSendComData Link()
        {
            ReadAndSendComData link = new ReadAndSendComData();
            link.DataChanged += sink.OnData;
            SerialEvents.Watch(() => new object[] { link });
            return link;
        }

        /// <summary>Runs the job over plain serial, as the window connects it, with the gauge plugged in.</summary>
        private void OverSerial(Action<ReadAndSendComData> job)
        {
            Device.Run("plug gauge 3");
            try
            {
                ReadAndSendComData link = Link();
                Assert.Equal(ReadAndSendComData.DevType.Serial, link.DeviceType);
                link.comPortName = "/dev/ttyUSB3";
                // Setting commFlag opens the port; the assert checks that it really opened.
                link.commFlag = true;
                Assert.True(link.commFlag);
                job(link);
                link.commFlag = false;
            }
            finally { Device.Run("unplug 3"); }
        }

        [Fact]
        public void SerialReadOfGroupsGivesEveryReading()
        {
            OverSerial(link =>
            {
                // An empty string from sendmessage means the command went out; groups 1 to 3 are
                // read, with the address given as hex (type 0).
                Assert.Equal("", link.sendmessage(MeterProtocol.getDataloggerByte("02003858", 0, 1, 3), true));
                Assert.True(sink.WaitFor(() => sink.Infos.Contains("read1")));
                // The gauge writes the three group frames and the end frame back to back.
                Assert.Equal(new[] { "31.0", "203", "1.21", "32.0", "207", "1.22", "33.0", "211", "1.23", "----" }, sink.Readings.Select(r => r.dataStr));
                // Group 3 gives four readings because the gauge adds a fourth value to every third
                // group.
                Assert.Equal(new[] { 1, 1, 1, 2, 2, 2, 3, 3, 3, 3 }, sink.Readings.Select(r => r.datagroup));
            });
        }

        [Fact]
        public void ModeCommandGivesAddressThenLiveReadings()
        {
            OverSerial(link =>
            {
                // A five-byte 0x7F frame whose sum AA + 05 + 7F = 0x12E fills the last two bytes.
                // The gauge replies with its address, then sends Values(i)[i % 2] for i = 1 to 3,
                // 300 ms apart: 2037 with the top bit set, then 320, then 2111 with the top bit
                // set, shown as 203, 32.0 and 211.
                link.sendmessage("AA057F012E");
                Assert.True(sink.WaitFor(() => sink.Readings.Count == 3));
                Assert.Equal("02 00 38 58", sink.Infos.First());
                Assert.Equal(new[] { "203", "32.0", "211" }, sink.Readings.Select(r => r.dataStr));
            });
        }

        [Fact]
        public void AWrongAddressTimesOut()
        {
            OverSerial(link =>
            {
                // The address ends in 59 while the gauge answers only 58, so no reply ever comes.
                link.sendmessage(MeterProtocol.getDataloggerByte("02003859", 0, 1, 3), true);
                // Nothing may be reported during the first 15 seconds; the "err" from the timeout
                // must then arrive within the wait given by 12.
                Thread.Sleep(15000);
                Assert.Empty(sink.Infos);
                Assert.True(sink.WaitFor(() => sink.Infos.Contains("err"), 12));
            });
        }

        [Fact]
        public void BleDiscoversConnectsReadsAndReconnects()
        {
            Device.Run("plug ble 2");
            try
            {
                ReadAndSendComData link = Link();
                link.BleTooth.DiscoveryChanged += sink.OnDiscovery;
                link.BleTooth.EventChanged += sink.OnEvent;
                Assert.Equal(ReadAndSendComData.DevType.Ble, link.DeviceType);
                Assert.True(link.BleTooth.SerialPortIsOpen);
                link.BleTooth.Discovery();
                Assert.True(sink.WaitFor(() => sink.Events.Contains("DeviceDiscoveryDone")));
                // Each address is shown with its bytes reversed: the dongle's 01 00 00 10 1A 0C
                // becomes 0C:1A:10:00:00:01.
                Assert.Equal(new[] { "Gauge-1 0C:1A:10:00:00:01", "Gauge-2 0C:1A:10:00:00:02" }, sink.Found);

                link.BleTooth.ConnectDev("0C:1A:10:00:00:01");
                Assert.True(sink.WaitFor(() => link.commFlag));
                link.sendmessage(MeterProtocol.getDataloggerByte("02003858", 0, 2, 3), true);
                Assert.True(sink.WaitFor(() => sink.Infos.Contains("read1")));
                Assert.Equal(new[] { "32.0", "207", "1.22", "33.0", "211", "1.23", "----" }, sink.Readings.Select(r => r.dataStr));

                // Dropped by the device: it reconnects; dropped by the user: it does not.
                sink.Events.Clear();
                Device.Run("drop 2");
                Assert.True(sink.WaitFor(() => sink.Events.Contains("EstablishLink")));
                // The drop must be reported before the link re-establishes itself;
                // ExtentionCommandStatus events are skipped because they come with each command.
                Assert.Equal("TerminateLink", sink.Events.First(e => e != "ExtentionCommandStatus"));
                link.BleTooth.DisConnectDev();
                Assert.True(sink.WaitFor(() => !link.commFlag));
                sink.Events.Clear();
                // After a disconnect by the user, a second of quiet must bring no reconnection.
                Thread.Sleep(1000);
                Assert.DoesNotContain("EstablishLink", sink.Events);
                link.BleTooth.ColseDev();
            }
            finally { Device.Run("unplug 2"); }
        }

        [Fact]
        public void SilabserGivesPacketsAndFollowsHotPlug()
        {
            // Opening before any port list is made opens nothing.
            Silabser unlisted = new Silabser();
            unlisted.OpenDev();
            Assert.False(unlisted.IsConnect);
            Device.Run("plug 156 1");
            try
            {
                ReadAndSendComData link = Link();
                List<DataPacket> packets = new List<DataPacket>();
                List<Silabser.DeviceStatus> statuses = new List<Silabser.DeviceStatus>();
                // Both lists are filled under a lock on sink, since these handlers may run on
                // other threads than the test.
                link._156Analysis.Send_156data += p => { lock (sink) packets.Add(p); };
                link.propSilabser.DeviceStatusChanged += s => { lock (sink) statuses.Add(s); };
                Assert.Equal(ReadAndSendComData.DevType.Silabser, link.DeviceType);
                link.propSilabser.OpenDev();
                Assert.True(link.commFlag);
                link.sendmessage(link._156Analysis.getCommandToByte(Command.AllGroup), false);
                Assert.True(sink.WaitFor(() => packets.Count == 4));
                // Packet(group) holds 2 + group values, so groups 1 to 4 give 3, 4, 5 and 6.
                Assert.Equal(new[] { 3, 4, 5, 6 }, packets.Select(p => p.Data.Count));
                Assert.All(packets, p => Assert.Equal(1300f, p.HighLimit));

                Device.Run("unplug 1");
                Assert.True(sink.WaitFor(() => statuses.Contains(Silabser.DeviceStatus.PullOut)));
                Assert.False(link.commFlag);
                Device.Run("plug 156 1");
                // Insert alone does not reopen the link; the test opens it again, as the window
                // does in SilabserStatusChanged.
                Assert.True(sink.WaitFor(() => statuses.Contains(Silabser.DeviceStatus.Insert)));
                link.propSilabser.OpenDev();
                Assert.True(link.commFlag);
                link.propSilabser.closeDev();
            }
            finally { Device.Run("unplug 1"); }
        }

        [Fact]
        public void HidDumpReportsAreJoinedIntoOneFrame()
        {
            ReadAndSendComData link = Link();
            // No HID device with these ids is present, so LoadHID returns false, but the link can
            // still be driven through its private fields.
            Assert.False(link.LoadHID(0x5750, 0x483));
            MyHidClass hid = (MyHidClass)typeof(ReadAndSendComData).GetField("myhidclass", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(link);
            Delegate raise = (Delegate)typeof(MyHidClass).GetField("DataChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hid);
            // Byte 5: report count in the high nibble, this report's number in the low one.
            raise.DynamicInvoke(hid, new byte[] { 0xAA, 0x0D, 0x02, 0x00, 0x38, 0x21, 0x04, 0x01, 0x2C, 0x87, 0xF5, 0x00, 0x00 });
            Assert.Empty(sink.Readings);
            raise.DynamicInvoke(hid, new byte[] { 0xAA, 0x0B, 0x02, 0x00, 0x38, 0x22, 0x04, 0x2F, 0x44, 0x00, 0x00 });
            Assert.Equal(new[] { "30.0", "203", "1.21" }, sink.Readings.Select(r => r.dataStr));
            Assert.All(sink.Readings, r => Assert.Equal(4, r.datagroup));

            // A 0xAA whose length can't be a frame's is dropped, and the frame after it is read.
            byte[] noisy = { 0xAA, 0x00, 0xAA, 0x0B, 0x02, 0x00, 0x38, 0x58, 0x00, 0x01, 0x2D, 0x01, 0x88 };
            // Run with a five-second limit, so a handler stuck on the zero length fails the test
            // instead of hanging it; the frame after the noise gives 0x012D = 301, shown as 30.1.
            Assert.True(Task.Run(() => raise.DynamicInvoke(hid, noisy)).Wait(5000));
            Assert.Equal("30.1", sink.Readings.Last().dataStr);
        }
    }
}
