/*
 * Decodes reply frames from a meter into MeterReading objects and builds the hex command frames
 * sent to it. Incoming frames go through listdata and analyzedata, which dispatch on byte 6 and
 * pass each 9-byte measurement view to dataarr. Outgoing commands are assembled as hex strings:
 * getMeterAddress normalises the address to eight hex digits, and mess wraps the payload as AA, a
 * length byte, the payload and a two-byte checksum. The mode labels that setLanguage picks are
 * held in instance fields and copied into each reading parsed after that call.
 */
using System;
using System.Collections.Generic;

namespace df5000Analyze
{
    public class MeterProtocol
    {
        /// <summary>
        /// Label copied into MeasurementMode when the top bit of byte 7 is clear; nodatamode is
        /// used when it is set. Both start in English until setLanguage runs.
        /// </summary>
        private string datamode= "Iron";
        private string nodatamode = "Non-Iron";
        public MeterProtocol()
        {
        }
        //设置中英文
        public void setLanguage(string language)
        {
            // Chinese (a language name starting "zh") gets the Chinese mode labels.
            bool chinese = language.StartsWith("zh");
            datamode = chinese ? "铁" : "Iron";
            nodatamode = chinese ? "非铁" : "Non-Iron";
        }

        //解析数据
        public List<MeterReading> listdata(ref string msg,byte[] bytes) {
            // Public entry point; msg is passed by ref because some reply types report their
            // outcome through it rather than through the list.
            return analyzedata(ref msg, bytes);
        }

        //解析数据
        #region 解析数据
        private List<MeterReading> analyzedata(ref string msg, byte[] bytes)
        {
            // Entries may be null: a null entry marks a frame that was understood but carried no
            // measurement.
            List<MeterReading> readings = new List<MeterReading>();
            try
            {
                // Byte 6 selects the frame type. Codes from 0x33 to 0x7E and from 0x80 to 0xFC
                // match no branch, so the list comes back empty and msg is left as it was.
                if (bytes[6] == 0x00)
                { 
                //读模式
                //AA 0C 01 00 00 13 A3 4F 57 4F DF A9
                    MeterReading reading = dataarr(bytes);
                    readings.Add(reading);
                }
                else if (bytes[6] > 0x00 && bytes[6] < 0x33)
                {//硬件回复命令
                    //AA 10 02 00 81 24 46 00 01 01 02 0F 08 10 1C 2A 00 23 01 FA 0F 6D 90 8F
                    int bytesLength = bytes[1];
                    // Working frame: bytes 0–6 are copied from the reply, and slots 7 and 8 are
                    // refilled for each value pair so that dataarr can read it like a
                    // single-reading frame.
                    byte[] bytes1 = new byte[9];
                    Array.Copy(bytes, bytes1, 7);
                    if (bytesLength > 9)
                    {//返回了多条数据
                        // Byte 1 is the frame length; the last two bytes are the checksum and are
                        // skipped. For a length of 16, i takes 7, 9, 11 and 13, giving four
                        // readings from bytes 7–14.
                        for (int i = 7; i < bytesLength - 2; i += 2)
                        {
                            bytes1[bytes1.Length - 2] = bytes[i];
                            bytes1[bytes1.Length - 1] = bytes[i + 1];
                            MeterReading reading = dataarr(bytes1);
                            readings.Add(reading);
                        }
                    }
                    else
                    {
                        // A reply of 9 bytes or fewer carries no value pairs, so only a null
                        // marker is added.
                        readings.Add(null);
                    }
                    msg = "read0";
                }
                else if (bytes[6] == 0xFF)
                {//读模式下硬件回复的终止命令
                    readings.Add(null);
                    msg = "read1";
                }
                else if (bytes[6] == 0xFE)
                {//60/61 不存盘模式下硬件回复的终止命令
                    readings.Add(null);
                    msg = "set1";
                }
                else if (bytes[6] == 0xFD)
                {//60/100/200/400 变更储存间隔后硬件回复的命令
                    readings.Add(null);
                    msg = "set0";
                }
                else if (bytes[6] == 0x7F)
                {//变更模式后硬件返回值命令
                    // Appends bytes 2–5 as space-separated uppercase hex, with no trailing space.
                    // It appends rather than assigns, so any text the caller left in msg stays in
                    // front.
                    for (int i = 2; i < 6; i++)
                    {
                        if (i == 5)
                            msg += bytes[i].ToString("X2");
                        else
                        {
                            msg += bytes[i].ToString("X2") + " ";
                        }
                    }
                    readings.Add(null);
                }
            }
            catch (Exception ex)
            {
                // Covers short arrays as well: an index past the end lands here, and the caller
                // gets a null marker and an "err:" message.
                Console.WriteLine("读取错误：" + ex.Message);
                readings.Add(null);
                msg = "err:" + ex.Message;
            }

            return readings;
        }
        //解析数据
        private MeterReading dataarr(byte[] bytes)
        {
            MeterReading reading = new MeterReading();
            // For a reply with several values, every reading gets the same group byte, taken from
            // the copied header.
            reading.datagroup = bytes[6];

            // Bytes 2–3 read as a big-endian number in decimal. For example, 0x30 0x39 gives
            // 12345, so the year is "2012" and the batch "345". With two digits or fewer, both
            // fields stay null.
            string meterInfo = (bytes[2] << 8 | bytes[3]).ToString();
            if (meterInfo.Length > 2)
            {
                reading.meterYear = "20" + meterInfo.Substring(0, 2);
                reading.meterBatch = meterInfo.Substring(2, meterInfo.Length - 2);
            }

            reading.meterSerialNumber = (bytes[4] << 8 | bytes[5]).ToString();
            reading.AddressNumber = bytes[2].ToString("X2") + " " + bytes[3].ToString("X2") + " " + bytes[4].ToString("X2") + " " + bytes[5].ToString("X2");
            //最高位标记dataStatus 0为Iron  1为Non-Iron
            int dataStatus = bytes[7] & 0x80;
            if (dataStatus == 0)
            {
                reading.MeasurementMode = datamode;
            }
            else
            {
                reading.MeasurementMode = nodatamode;
                // Clears the flag in the array passed in, so the caller's buffer changes; the
                // value below then uses only 15 bits (at most 32767).
                bytes[7] = (byte)(bytes[7] & 0x7F);
            }

            double data = bytes[7] << 8 | bytes[8];
            if (data < 1000)
            {
                data = data / 10;
                // Bytes are unsigned, so the value is never negative; this test only spares zero
                // from the half-step subtraction. Subtracting half the last shown digit before
                // formatting lowers the shown value by up to one step.
                if (data > 0)
                {//ABS
                    reading.dataStr = ( data - 0.05).ToString("F1");
                }
                else
                {
                    reading.dataStr = (data).ToString("F1");
                }
                reading.Unit = "um";
            }
            else if (data < 10000)
            {
                data = data / 10;
                if (data > 0)
                {//ABS
                    // Raw 1000–9999 is shown in whole micrometres. For example, raw 1234 gives
                    // 123.4, which becomes 122.9 and is shown as "123".
                    reading.dataStr = (data - 0.5).ToString("F0");
                }
                else
                {
                    reading.dataStr = (data).ToString("F0");
                }
                reading.Unit = "um";
            }
            else if (data < 20000)
            {
                data = data / 10000;
                if (data > 0)
                {//ABS
                    // Raw 10000–19999 becomes 1.0000–1.9999 mm. For example, raw 12345 gives
                    // 1.2345, which becomes 1.2295 and is shown as "1.23".
                    reading.dataStr = (data - 0.005).ToString("f2");
                }
                else
                {
                    reading.dataStr = (data).ToString("f2");
                }
                reading.Unit = "mm";
            }
            else
            {
                // Raw 20000 and above has no display text, but Measurement still gets the scaled
                // value.
                data = data / 10000;
                reading.dataStr = "----";
                reading.Unit = "mm";
            }

            // Measurement holds the scaled value without the half-step subtraction that was
            // applied to dataStr.
            reading.Measurement = data;
            return reading;
        }
        #endregion

        //读命令byte
        public static byte[] getDataloggerByte(string MeterAddress, int AddressType, int Groupstart, int Groupend)
        {
            if (MeterAddress != null && MeterAddress != "")
            {
                // Both group numbers are clamped to 1–50 before encoding.
                if (Groupstart < 1)
                {
                    Groupstart = 1;
                }
                else if (Groupstart > 50)
                {
                    Groupstart = 50;
                }
                if (Groupend < 1)
                {
                    Groupend = 1;
                }
                else if (Groupend > 50)
                {
                    Groupend = 50;
                }
                // After clamping, a start above the end is pulled down to the end, so the range
                // always has at least one group.
                if (Groupstart > Groupend)
                {
                    Groupstart = Groupend;
                }
                else if (Groupend < Groupstart)
                {
                    Groupend = Groupstart;
                }
                // Payload: four address bytes, then the start group and end group, one byte each.
                return mess(getMeterAddress(MeterAddress, AddressType) + Groupstart.ToString("x2") + Groupend.ToString("x2"));
            }
            else
            {
                return null;
            }
        }


        public static byte[] getDataloggerByte(string MeterAddress, int AddressType, int Group)
        {
            if (MeterAddress != null && MeterAddress != "")
            {
                // Encodes one group byte after the address. Unlike the range overload, the group
                // number is not clamped.
                return mess(getMeterAddress(MeterAddress, AddressType) + Group.ToString("x2"));
            }
            else
            {
                return null;
            }
        }
        //更改储存间隔命令byte
        public static byte[] setMeterByte(string MeterAddress, int AddressType, int Group, int dataLength, bool isShow)
        {
            if (MeterAddress != null && MeterAddress != "")
            {
                // Group is clamped to 1–51 and then sent as 128 + Group, so the command byte
                // always has its top bit set.
                if (Group < 1)
                {
                    Group = 1;
                }
                else if (Group > 51)
                {
                    Group = 51;
                }
                string show = "00";
                if (!isShow)
                {
                    show = "01";
                }
                // Payload: address, the flagged group byte, the show flag (00 when isShow is true,
                // otherwise 01), then dataLength as one byte.
                return mess(getMeterAddress(MeterAddress, AddressType) + (128 + Group).ToString("x2") + show + dataLength.ToString("x2"));
            }
            else
            {
                return null;
            }
        }

        //变更读写模式
        public static byte[] GetMeterAddress()
        {
            // Mode-change command with payload 7F only; analyzedata's 0x7F branch handles frames
            // whose byte 6 is 0x7F.
            return mess("7F");
        }

        private static string getMeterAddress(string meteraddress, int type)
        {
            if (meteraddress != "")
            {
                meteraddress = meteraddress.Replace(" ", "");

                // Type 0 takes the address as hex and left-pads it with zeros to eight digits;
                // "1A2B" becomes "00001A2B".
                if (type == 0)
                {
                    if (meteraddress.Length < 8)//16位地址
                    {
                        for (int i = meteraddress.Length; i < 8; i++)
                        {
                            meteraddress = "0" + meteraddress;
                        }
                    }
                }
                else//字母串地址
                {
                    // An address under seven characters passes through with only its spaces
                    // removed and its letters uppercased.
                    if (meteraddress.Length < 7)
                    {//长度不够退出

                    }
                    else
                    {
                        string parameter = meteraddress;
                        if (parameter.Length > 7)
                        {
                            parameter = parameter.Substring(0, 7);
                        }
                        // The first three digits and the next four are read as decimal, and each
                        // is written as four hex digits. For example, "1234567" gives 123 → "007B"
                        // and 4567 → "11D7", so the result is "007B11D7".
                        int part1 = int.Parse(parameter.Substring(0, 3));
                        int part2 = int.Parse(parameter.Substring(3));

                        string part1str = part1.ToString("X2");
                        for (int j = part1str.Length; j < 4; j++)
                        {
                            part1str = "0" + part1str;
                        }

                        string part2str = part2.ToString("X2");
                        for (int j = part2str.Length; j < 4; j++)
                        {
                            part2str = "0" + part2str;
                        }


                        meteraddress = part1str + part2str;
                    }
                }
            }
            else
            {
            }

            // Uppercase, so hex letters from either path come out the same.
            meteraddress = meteraddress.ToUpper();

            return meteraddress;
        }


        //AA 0F 02 00 38 58 46 00 01 60 01 73 08 15 00 23 01 A4 0F 91 80 
        private static byte[] mess(string str)
        {
            // Adds up the payload bytes, reading the string two hex characters at a time; the
            // string must have an even length.
            int sum = 0;
            for (int i = 0; i < str.Length; i += 2)
            {
                sum += Convert.ToByte(str.Substring(i, 2), 16);
            }

            // The frame length counts AA, the length byte, the payload and two checksum bytes.
            int bl = 2 + str.Length / 2 + 2;
            int jya = 0xAA + bl + sum;
            // The checksum is 0xAA + length + payload sum, written as four hex digits. For payload
            // 7F: 170 + 5 + 127 = 302, giving "012E", so the frame is AA 05 7F 01 2E.
            string jys = jya.ToString("X2").PadLeft(4, '0');

            str = "AA" + bl.ToString("X2") + str + jys;
            Console.WriteLine(str);

            // Turns the finished hex string back into bytes, one byte per two characters.
            byte[] bs = new byte[str.Length / 2];
            for (int i = 0; i < str.Length; i += 2)
            {
                bs[i / 2] = Convert.ToByte(str.Substring(i, 2), 16);
            }

            return bs;
        }
    }


    //仪表读数对象
    public class MeterReading
    {
        public string MeasurementMode
        { get; set; }
        //精确数据
        public double Measurement
        { get; set; }
        //组数
        public int datagroup
        { get; set; }
        //数据字符串
        public string dataStr
        { get; set; }
        //长度单位
        public string Unit
        { get; set; }
        //生产年份
        public string meterYear
        { get; set; }
        //批次
        public string meterBatch
        { get; set; }
        //产品序号
        public string meterSerialNumber
        { get; set; }
        //地址表示，表地址
        public string AddressNumber
        { get; set; }
    }
}
