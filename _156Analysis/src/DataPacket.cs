/*
 * Parses one binary packet into a count, a high limit, a low limit and a list of floats, each
 * value read as four bytes in the machine's byte order. The parameterless constructor gives an
 * empty packet with count zero.
 */
using System;
using System.Collections.Generic;

namespace _156Analysis
{
    public class DataPacket
    {
        private float highlimit;

        public float HighLimit
        {
            get { return highlimit; }
        }
        private float lowlimit;

        public float LowLimit
        {
            get { return lowlimit; }
        }
        private int datanumber;

        public int DataNumber
        {
            get { return datanumber; }
        }
        private List<float> data = new List<float>();

        public List<float> Data
        {
            get { return data; }
        }
        List<byte> mybytes = new List<byte>();

        public DataPacket()
        {
            datanumber = 0;
        }

        public DataPacket(byte[] bytes)
        {
            mybytes.AddRange(bytes);
            // A count byte n needs 1 + 4 × (n + 2) bytes, e.g. n = 2 gives 17; any other length
            // leaves every field at its default and Data empty.
            if (mybytes.Count == (mybytes[0] + 2) * 4 + 1)
            {
                datanumber = mybytes[0];
                mybytes.RemoveAt(0);

                byte[] bData = new byte[4];
                mybytes.CopyTo(0, bData, 0, 4);
                highlimit = BytetoFloat(bData);
                mybytes.RemoveRange(0, 4);

                mybytes.CopyTo(0, bData, 0, 4);
                lowlimit = BytetoFloat(bData);
                mybytes.RemoveRange(0, 4);

                // Each pass consumes four bytes from the front, so exactly n floats are added.
                while (mybytes.Count > 0)
                {
                    mybytes.CopyTo(0, bData, 0, 4);
                    data.Add(BytetoFloat(bData));
                    mybytes.RemoveRange(0, 4);
                }
            }
        }

        private float BytetoFloat(byte[] b)
        {
            return BitConverter.ToSingle(b, 0);
        }
    }
}
