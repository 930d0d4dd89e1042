/*
 * Parses one frame cut by BlueTooth.port_DataReceived into public fields. Byte 0 is the type, byte
 * 1 the event code, byte 2 the length, bytes 3–4 the event read as a BlueCmdCode, byte 5 the
 * status, and the data starts at byte 6. Depending on the event it also pulls out a device name
 * and address, a notification handle and payload, or a write handle; other fields keep their
 * defaults.
 */
using System;
using System.Text;

namespace ZenneZa
{
    public class BlueToothBaseObjcs
    {
        public Byte Type;
        public Byte EventCode;
        public Byte DataLength;
        public BlueCmdCode Event;
        public Byte Status;
        public Byte[] Data;
        public String DevAddress;
        public String DevName;
        public UInt16 Handle;
        public Byte[] DataValue;
        public UInt16 writeHandle;

        public BlueToothBaseObjcs(Byte[] bytes) {
            // Frames under 6 bytes get only an empty Data. Event stays None, so the caller ignores
            // them.
            if(bytes == null || bytes.Length < 6) {
                this.Data = new Byte[0];
                return;
            }
            this.Type = bytes[0];
            this.EventCode = bytes[1];
            this.DataLength = bytes[2];
            // For a 13-byte frame with length byte 10, this gives min(7, 7) = 7. A length byte
            // below 3 gives 0, and the frame's size caps the copy.
            int dataLen = Math.Max(0, Math.Min(this.DataLength - 3, bytes.Length - 6));
            this.Data = new Byte[dataLen];
            // BitConverter uses the machine's byte order; on little-endian machines bytes 0D 06
            // give 0x060D, DeviceInformation.
            this.Event = (BlueCmdCode)BitConverter.ToUInt16(bytes, 3);
            this.Status = bytes[5];
            Array.Copy(bytes, 6, this.Data, 0, this.Data.Length);

            if(this.Event == BlueCmdCode.DeviceInformation) { //discovery
                // The 6-byte address is at bytes 8–13, so shorter frames leave name and address
                // null.
                if(bytes.Length < 14) {
                    return;
                }
                Byte[] devAddressbytes = new Byte[6];
                Array.Copy(bytes, 8, devAddressbytes, 0, devAddressbytes.Length);
                int nameLenIndex = 0;
                // Where the name-length byte sits depends on byte 6: it is at 16 when byte 6 is
                // 0x04, otherwise at 23, and only if the frame is longer than 23 bytes.
                if(bytes[6] == 0x04) {
                    nameLenIndex = devAddressbytes.Length + 8 + 2;
                } else {
                    if(bytes.Length > 23) {
                        nameLenIndex = 23;
                    }
                }
                if(nameLenIndex > 0 && nameLenIndex < bytes.Length) {
                    // With nameLen 5 at index 16, four name bytes are copied from 18 to 21, and
                    // the frame must have at least 22 bytes. The address is set only when a name
                    // is read.
                    int nameLen = bytes[nameLenIndex];
                    if(nameLen > 1) {
                        // The name copy starts at nameLenIndex + 2 and is nameLen - 1 bytes long,
                        // so this check guarantees it stays inside the frame.
                        if(bytes.Length >= nameLenIndex + 1 + nameLen) {
                            Byte[] tBytes = new Byte[nameLen - 1];
                            Array.Copy(bytes, nameLenIndex + 2, tBytes, 0, tBytes.Length);
                            this.DevName = System.Text.Encoding.ASCII.GetString(tBytes);
                            // The address bytes are reversed, formatted as "AA:BB:...:FF:", and
                            // the trailing colon is cut off.
                            Array.Reverse(devAddressbytes);
                            this.DevAddress = Tools.ByteToHex(devAddressbytes, ":");
                            this.DevAddress = this.DevAddress.Substring(0, this.DevAddress.Length - 1);
                        }
                    }
                }
            } else if(this.Event == BlueCmdCode.HandleValueNotification) {
                // The handle is at bytes 9–10 and the payload runs from byte 11 to the end of the
                // frame.
                if(bytes.Length < 11) {
                    this.DataValue = new Byte[0];
                    return;
                }
                this.Handle = BitConverter.ToUInt16(bytes, 9);
                this.DataValue = new Byte[bytes.Length - 11];
                Array.Copy(bytes, 11, this.DataValue, 0, this.DataValue.Length);
            } else if(this.Event == BlueCmdCode.FindInfoRsp && Status == 0) {
                // Scans 4-byte entries from data offset 4: a 2-byte handle followed by a 2-byte
                // UUID. The last entry with UUID 0xFFF1 sets writeHandle. Data must be longer than
                // 8 bytes; with 12 bytes, offsets 4 and 8 are checked.
                if(Data != null && Data.Length > 8) {
                    for(int i = 4; i + 4 <= Data.Length; i += 4) {
                        UInt16 tempHandle = BitConverter.ToUInt16(Data, i);
                        int UUID = BitConverter.ToUInt16(Data, i + 2);
                        if(UUID == 0xFFF1) {
                            this.writeHandle = tempHandle;
                        }
                    }
                }
            }
        }

    }
}
