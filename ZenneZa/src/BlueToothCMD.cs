/*
 * Builds the command frames sent by BlueTooth as hex text, which hexTobyte turns into bytes. Most
 * commands are fixed strings. SendBytes splices in a length, a handle and a payload, and Connect
 * splices in an address.
 */
using System;

namespace ZenneZa
{
    public class BlueToothCMD
    {
        public static Byte[] GAP_DeviceInit() {
            String msg = "01 00 FE 26 08 05 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00 ";
            return hexTobyte(msg);
        }

        public static Byte[] DeviceDiscovery() {
            String msg = "01 04 FE 03 03 01 00";
            return hexTobyte(msg);
        }

        public static Byte[] WriteHandle() {
            String msg = "01 84 FD 06 00 00 01 00 FF FF ";
            return hexTobyte(msg);
        }

        public static Byte[] SendConnet() {
            String msg = "01 00";
            return hexTobyte(msg);
        }

        public static Byte[] DisDeviceDiscovery() {
            String msg = "01 05 FE 00 ";
            return hexTobyte(msg);
        }

        /// <summary>
        /// The length byte counts the payload plus 4 bytes of header: a 3-byte payload gives "07".
        /// The header is connection handle 0, then the write handle low byte first: 0x115 gives "15 01".
        /// </summary>
        public static Byte[] SendBytes(Byte[] bytes, UInt16 writeHandle) {
            // ByteToHex ends the text with a space, which hexTobyte strips.
            String msg = "01 92 FD " + (bytes.Length + 4).ToString("X2") + " 00 00 " + (writeHandle & 0xFF).ToString("X2") + (writeHandle >> 8).ToString("X2") + Tools.ByteToHex(bytes);
            return hexTobyte(msg);
        }

        /// <summary>
        /// Reverses the colon-separated parts, so "11:22:33:44:55:66" becomes "665544332211". A
        /// null or empty address returns null, which SendBytes in BlueTooth drops.
        /// </summary>
        public static Byte[] Connect(String address) {
            String wmsg = "";
            if(address != null && address != "") {
                String[] straddr = address.Split(':');
                for(int i = straddr.Length - 1; i >= 0; i--) {
                    wmsg += straddr[i];
                }
                String msg = "01 09 FE 09 00 00 00 " + wmsg;
                return hexTobyte(msg);
            }
            return null;
        }

        public static Byte[] DisConnect() {
            String msg = "01 0A FE 03 00 00 13";
            return hexTobyte(msg);
        }

        /// <summary>
        /// Needs an even number of hex digits once spaces are removed. An odd count makes Substring
        /// throw, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        private static Byte[] hexTobyte(String msg) {
            msg = msg.Replace(" ", "");
            Byte[] b = new Byte[msg.Length / 2];
            for(int i = 0; i < msg.Length; i += 2) {
                b[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);
            }
            return b;
        }
    }
}
