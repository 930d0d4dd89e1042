using System;
using System.Linq;
using System.Text;
using Utils;

namespace ZenneZa
{
    /// <summary>
    /// 蓝牙始终接收的基类
    /// </summary>
    public class BlueToothBaseObjcs
    {
        /// <summary>
        /// 类型： Event ACL
        /// </summary>
        public byte Type;
        /// <summary>
        /// 为1固定
        /// </summary>
        public byte EventCode;
        /// <summary>
        /// 该数据长度Type,EventCode,DataLength三个字节之后的数据长度
        /// </summary>
        public byte DataLength;
        /// <summary>
        /// 该回调建议执行的事件
        /// </summary>
        public BlueCmdCode Event;
        /// <summary>
        /// 该帧回调的结果0为成功
        /// </summary>
        public byte Status;
        /// <summary>
        /// 该帧剩余数据
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// 连接成功或广播时设备蓝牙地址
        /// </summary>
        public string DevAddress;
        /// <summary>
        /// 广播时设备蓝牙名称
        /// </summary>
        public string DevName;

        ///<summary>
        ///蓝牙设备句柄
        ///</summary>
        public ushort Handle;
        /// <summary>
        /// 属性通知 Notification和Indication的数据区有效值
        /// </summary>
        public byte[] DataValue;
       
        /// <param name="bytes">原始的单帧数据包</param>
        public BlueToothBaseObjcs(byte[] bytes)
        {
            //蓝牙设备返回的数据都是小端模式
            Type = bytes[0];
            EventCode = bytes[1];
            DataLength = bytes[2];
            // DataLength counts from byte 3. The 2-byte event code and the status byte take 3 of
            // that, so DataLength 10 gives 7 Data bytes starting at offset 6.
            Data = new byte[DataLength - 3];
            // The event code is in bytes 3-4, little endian.
            Event = (BlueCmdCode)BitConverter.ToUInt16(bytes, 3);
            Status = bytes[5];
            Array.Copy(bytes, 6, Data, 0, Data.Length);
            if (Event == BlueCmdCode.LE_Advertising_Report)
            {
                byte[] addressbytes = new byte[6];
                // The 6-byte device address starts at offset 8.
                Array.Copy(bytes, 8, addressbytes, 0, addressbytes.Length);
                int nameLenIndex = 0;

                if (bytes[6] == 4)
                {
                    // The name's length byte is at offset 16 when byte 6 is 4, and at 23
                    // otherwise.
                    nameLenIndex = addressbytes.Length + 8 + 2;
                }
                else if (bytes.Length > 23)
                {
                    nameLenIndex = 23;
                }
                if (nameLenIndex > 0)
                {
                    int nameLen = bytes[nameLenIndex];
                    // The length byte counts a type byte plus the name. For example, nameLenIndex 16
                    // and length 6 put the type at 17 and the name at 18..22, so 23 bytes are needed.
                    if (bytes.Length >= nameLenIndex + 1 + nameLen)
                    {
                        byte[] bytes2 = new byte[nameLen - 1];
                        Array.Copy(bytes, nameLenIndex + 2, bytes2, 0, bytes2.Length);
                        DevName = System.Text.Encoding.ASCII.GetString(bytes2);
                        // The address is stored low byte first, so it is reversed to print high
                        // byte first. The last character of the hex text is dropped.
                        Array.Reverse(addressbytes);
                        DevAddress = Tools.ByteToHex(addressbytes, ":");
                        DevAddress = DevAddress.Substring(0, DevAddress.Length - 1);
                    }
                }
                
            }
            else if (Event == BlueCmdCode.Attribute_Value_Notification)
            {
                // The attribute handle is at 9-10, and the notified value runs from 11 to the end.
                Handle = BitConverter.ToUInt16(bytes, 9);
                DataValue = new byte[bytes.Length - 11];
                Array.Copy(bytes, 11, DataValue, 0, DataValue.Length);
            }
            else if (Event == BlueCmdCode.Read_By_Group_Type_Response && Status == 0)
            {
                if (Data != null && Data.Length> 8)
                {
                    // Data is read as whole 4-byte records (handle, UUID) from offset 4. The last
                    // record with UUID 0xFFF1 sets writeHandle.
                    for (int i = 4; i + 4 <= Data.Length; i += 4)
                    {
                        UInt16 handle = BitConverter.ToUInt16(Data, i);
                        int uuid = BitConverter.ToUInt16(Data, i + 2);
                        if (uuid == 0xfff1)
                        {
                            writeHandle = handle;
                        }
                    }
                }
            }
        }
       /// <summary>
       /// This stays 0 unless a group-type response lists UUID 0xFFF1.
       /// </summary>
       public ushort writeHandle;
    }
}
