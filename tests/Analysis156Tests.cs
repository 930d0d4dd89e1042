/*
 * Tests _156analysis.passData, which cuts a byte stream into DataPackets and raises Send_156data
 * for each one, collected here in packets. The cases cover packets split across reads or joined in
 * one read, broken headers and counts of 81 or more, a stale partial packet, and the Command
 * values' bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using _156Analysis;
using Xunit;

namespace Tests
{
    public class Analysis156Tests
    {
        private readonly _156analysis analysis = new _156analysis();
        private readonly List<DataPacket> packets = new List<DataPacket>();

        public Analysis156Tests()
        {
            // xUnit builds a new instance for each test, so packets always starts empty.
            analysis.Send_156data += packets.Add;
        }

        /// <summary>count, high limit 1300.0, low limit, values: little-endian floats.</summary>
        private static byte[] Packet(int count, float low = 10f, float first = 100.5f)
        {
            List<byte> packet = new List<byte> { (byte)count };
            foreach (float f in new[] { 1300f, low }.Concat(Enumerable.Range(0, count).Select(i => first + i)))
                packet.AddRange(BitConverter.GetBytes(f));
            return packet.ToArray();
        }

        [Fact]
        public void PacketsAreCutFromSplitAndJoinedReads()
        {
            analysis.passData(Packet(2));
            byte[] split = Packet(3, 20f);
            // Packet(3) is 1 + 5 × 4 = 21 bytes; its first 10 bytes are incomplete, so only the
            // earlier packet is out.
            analysis.passData(split.Take(10).ToArray());
            Assert.Single(packets);
            analysis.passData(split.Skip(10).ToArray());
            Assert.Equal(new[] { 1300f, 20f }, new[] { packets[1].HighLimit, packets[1].LowLimit });
            Assert.Equal(new[] { 100.5f, 101.5f, 102.5f }, packets[1].Data);

            // Packets of different counts in one read are each cut by their own count.
            analysis.passData(Packet(3).Concat(Packet(5)).ToArray());
            Assert.Equal(new[] { 2, 3, 3, 5 }, packets.Select(p => p.DataNumber));
            Assert.Equal(5, packets[3].Data.Count);
        }

        [Fact]
        public void BrokenHeadersAndCountsFrom81AreDropped()
        {
            analysis.passData(new byte[] { 0x03, 0x00, 0x80, 0xA2, 0x45, 0x00 });
            // Neither the broken header nor this packet of 81 values yields a packet; only the
            // Packet(2) that follows comes out.
            analysis.passData(Packet(81));
            analysis.passData(Packet(2));
            Assert.Equal(2, packets.Single().DataNumber);
        }

        [Fact]
        public void AStalePartialPacketIsCleared()
        {
            analysis.passData(Packet(4).Take(12).ToArray());
            // The two-second pause makes the 12 waiting bytes stale, so they are dropped instead
            // of being joined to the next packet.
            Thread.Sleep(2000);
            analysis.passData(Packet(2));
            Assert.Equal(new[] { 100.5f, 101.5f }, packets.Single().Data);
        }

        [Fact]
        public void CommandsMapToF2ToF7()
        {
            Assert.Equal(new byte[] { 0xF2, 0xF3, 0xF4, 0xF5, 0xF6, 0xF7 },
                Enum.GetValues(typeof(Command)).Cast<Command>().SelectMany(analysis.getCommandToByte));
        }
    }
}
