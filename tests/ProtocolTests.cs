/*
 * Checks the meter protocol both ways. The Frame helper builds a reply the way a meter sends it,
 * which listdata then decodes into readings and a status message. The static builders are compared
 * byte for byte with the frames they should produce. Frame starts with 0xAA and a length byte,
 * which is the payload plus four. It ends with the 16-bit sum of every byte before it, high byte
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using df5000Analyze;
using DF_5000Meter;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        private static byte[] Frame(params byte[] payload)
        {
            // The length counts the 0xAA, the length byte and the two sum bytes, so a one-byte
            // payload gives 0x05.
            List<byte> frame = new List<byte> { 0xAA, (byte)(payload.Length + 4) };
            frame.AddRange(payload);
            // For GetMeterAddress, Frame(0x7F) sums 0xAA + 0x05 + 0x7F = 0x12E, which appends 0x01
            // and then 0x2E, matching the bytes expected from that builder.
            int sum = frame.Sum(b => b);
            frame.Add((byte)(sum >> 8));
            frame.Add((byte)sum);
            return frame.ToArray();
        }

        private static List<MeterReading> Parse(MeterProtocol protocol, byte[] frame, out string msg)
        {
            // The message is reset before each call because listdata takes it by ref and the tests
            // assert on what it leaves there.
            msg = "";
            return protocol.listdata(ref msg, frame);
        }

        [Fact]
        public void ListdataDecodesEachKindOfFrame()
        {
            MeterProtocol protocol = new MeterProtocol();
            string msg;
            // A single-meter reply is expected to give exactly one reading. Its address field is
            // the first four payload bytes as spaced hex, and the bytes 01 2C are shown as 30.0
            // µm.
            MeterReading single = Parse(protocol, Frame(0x1F, 0x41, 0x00, 0x13, 0x00, 0x01, 0x2C), out msg).Single();
            Assert.Equal(new object[] { "30.0", "um", "Iron", 0, "2080", "01", "19", "1F 41 00 13" },
                new object[] { single.dataStr, single.Unit, single.MeasurementMode, single.datagroup, single.meterYear, single.meterBatch, single.meterSerialNumber, single.AddressNumber });

            // A group reply: µm below 1000 and below 10000, mm, "----", the top bit marking non-ferrous.
            List<MeterReading> group = Parse(protocol, Frame(0x02, 0x00, 0x38, 0x58, 0x07, 0x01, 0x2C, 0x87, 0xF5, 0x2F, 0x44, 0xE1, 0xA8), out msg);
            // The group reply is the address, a group byte of 07 and then two bytes per reading.
            // In 87 F5 the top bit is set, so that reading is Non-Iron, and the other fifteen bits
            // make up the value.
            Assert.Equal("read0", msg);
            Assert.Equal(new[] { "30.0", "203", "1.21", "----" }, group.Select(r => r.dataStr));
            Assert.Equal(new[] { "um", "um", "mm", "mm" }, group.Select(r => r.Unit));
            Assert.Equal(new[] { "Iron", "Non-Iron", "Iron", "Non-Iron" }, group.Select(r => r.MeasurementMode));
            Assert.All(group, r => Assert.Equal(7, r.datagroup));
            // A group reply with no reading bytes still yields a list, holding one null entry.
            Assert.Null(Parse(protocol, Frame(0x02, 0x00, 0x38, 0x58, 0x07), out msg).Single());
            Assert.Equal("read0", msg);

            // These three values in the group-byte position end the exchange, and each leaves its
            // own message and a single null entry.
            foreach (var end in new[] { new { Kind = (byte)0xFF, Msg = "read1" }, new { Kind = (byte)0xFE, Msg = "set1" }, new { Kind = (byte)0xFD, Msg = "set0" } })
            {
                Assert.Null(Parse(protocol, Frame(0x02, 0x00, 0x38, 0x58, end.Kind), out msg).Single());
                Assert.Equal(end.Msg, msg);
            }
            // Any other group byte with no readings makes the message the spaced hex address.
            Parse(protocol, Frame(0x02, 0x00, 0x38, 0x58, 0x7F), out msg);
            Assert.Equal("02 00 38 58", msg);

            // A three-byte frame is too short to decode, so the message starts with "err:" and the
            // list holds only null.
            Assert.Null(Parse(protocol, new byte[] { 0xAA, 0x03, 0x00 }, out msg).Single());
            Assert.StartsWith("err:", msg);
        }

        [Fact]
        public void SetLanguageSwitchesTheModeLabelsThatStatisticsCounts()
        {
            MeterProtocol protocol = new MeterProtocol();
            string msg;
            // The mode labels follow the chosen language, and Statistics must count the Chinese
            // labels the same way as the English ones.
            protocol.setLanguage("zh-CN");
            List<MeterReading> chinese = Parse(protocol, Frame(0x02, 0x00, 0x38, 0x58, 0x01, 0x01, 0x2C, 0x87, 0xF5), out msg);
            Assert.Equal(new[] { "铁", "非铁" }, chinese.Select(r => r.MeasurementMode));
            StatisticsObj stats = new Statistics().inputarrdata(chinese);
            Assert.Equal(new[] { 1, 1 }, new[] { stats.IronCount, stats.NoIronCount });
            Assert.Equal(30.0, stats.IronAvg);

            // Switching back must restore the English labels on the same instance, so the language
            // is state held by the protocol object.
            protocol.setLanguage("en-US");
            Assert.Equal("Iron", Parse(protocol, Frame(0x02, 0x00, 0x38, 0x58, 0x00, 0x01, 0x2C), out msg).Single().MeasurementMode);
        }

        [Fact]
        public void BuildersFrameTheCommands()
        {
            Assert.Equal(new byte[] { 0xAA, 0x05, 0x7F, 0x01, 0x2E }, MeterProtocol.GetMeterAddress());
            // Spaces in the address are ignored. The check bytes are 0xAA + 0x0A + 0x02 + 0x38 +
            // 0x58 + 0x01 + 0x03 = 0x14A.
            Assert.Equal(new byte[] { 0xAA, 0x0A, 0x02, 0x00, 0x38, 0x58, 0x01, 0x03, 0x01, 0x4A }, MeterProtocol.getDataloggerByte("02 00 38 58", 0, 1, 3));
            // Group ends are clamped to 1..50, and a start past the end is lowered to it.
            Assert.Equal(new byte[] { 1, 50 }, MeterProtocol.getDataloggerByte("02003858", 0, 0, 60).Skip(6).Take(2));
            Assert.Equal(new byte[] { 5, 5 }, MeterProtocol.getDataloggerByte("02003858", 0, 40, 5).Skip(6).Take(2));
            // Without a group range, the frame carries just the single group byte after the
            // address.
            Assert.Equal(Frame(0x02, 0x00, 0x38, 0x58, 0x07), MeterProtocol.getDataloggerByte("02003858", 0, 7));
            // The storage interval: group + 0x80 (clamped to 1..51), 00 to show or 01 not, the interval.
            Assert.Equal(Frame(0x02, 0x00, 0x38, 0x58, 0x83, 0x00, 0x64), MeterProtocol.setMeterByte("02003858", 0, 3, 100, true));
            // Group 60 is clamped to 51, giving 0x80 + 51 = 0xB3. Passing false gives 01, and the
            // interval 60 is 0x3C.
            Assert.Equal(new byte[] { 0xB3, 0x01, 0x3C }, MeterProtocol.setMeterByte("02003858", 0, 60, 60, false).Skip(6).Take(3));
            // A short hex address is left-padded; a serial-number address is read as 3 + 4 decimal digits.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x1A, 0x2B }, MeterProtocol.getDataloggerByte("1A2B", 0, 1).Skip(2).Take(4));
            // In mode 1, the first three digits, 123, give 00 7B and the next four, 4567, give 11
            // D7, so the eighth digit is not used.
            Assert.Equal(new byte[] { 0x00, 0x7B, 0x11, 0xD7 }, MeterProtocol.getDataloggerByte("12345678", 1, 1).Skip(2).Take(4));
            // An empty or null address makes the builders return null instead of a frame.
            Assert.Null(MeterProtocol.getDataloggerByte("", 0, 1, 2));
            Assert.Null(MeterProtocol.setMeterByte(null, 0, 1, 100, true));
        }
    }
}
