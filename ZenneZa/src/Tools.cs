/*
 * BlueCmdCode maps the event numbers read from bytes 3–4 of each dongle frame. Tools holds the
 * helpers: a registry search for COM port names by USB VID/PID, byte-to-struct marshalling, and
 * the hex formatting used to build and print frames.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ZenneZa
{

    public enum BlueCmdCode {
        /// <summary>
        /// Frames too short to parse keep this value.
        /// </summary>
        None = 0x000,
        /// <summary>
        /// 初始化完成事件代码     
        /// </summary>
        DeviceInitDone = 0x600,
        /// <summary>
        /// 设备发现完成事件代码
        /// </summary>
        DeviceDiscoveryDone = 0x601,
        /// <summary>
        /// 搜索到一个设备
        /// </summary>
        DeviceInformation = 0x60D,
        /// <summary>
        /// 发送数据通过这里传递
        /// </summary>
        HandleValueNotification = 0x51B,
        /// <summary>
        /// 连接参数更新通知
        /// </summary>
        LinkParamUpdate = 0x607,
        /// <summary>
        /// 建立连接成功通知
        /// </summary>
        EstablishLink = 0x605,
        /// <summary>
        /// 连接断开
        /// </summary>
        TerminateLink = 0x606,
        /// <summary>
        /// 读取属性表
        /// </summary>
        ReadByTypeRsp = 0x509,
        /// <summary>
        /// 写成功或写失败
        /// </summary>
        ExtentionCommandStatus = 0x67F,
        /// <summary>
        /// 写应答
        /// </summary>
        WriteRsp = 0x513,

        /// <summary>
        /// 无法找到特征值
        /// </summary>
        ErrorRsp = 0x501,
        /// <summary>
        /// 查找特征值
        /// </summary>
        FindInfoRsp = 0x505, 
    }

    public class Tools
    {
        /// <summary>
        /// Walks Enum\&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt;\Device Parameters and collects
        /// each PortName it finds. Any exception ends the search and returns the names found so
        /// far.
        /// </summary>
        public static List<String> ComPortNames(String VID, String PID) {
            List<String> comList = new List<String>();
            try {
                // VID "0451" and PID "16CA" give "^VID_0451.PID_16CA", which matches a key such as
                // "VID_0451&PID_16CA"; the dot accepts any separator.
                String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
                Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);
                RegistryKey rk1 = Registry.LocalMachine;
                RegistryKey rk2 = rk1.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
                foreach(String s1 in rk2.GetSubKeyNames()) {
                    RegistryKey rk3 = rk2.OpenSubKey(s1);
                    foreach(String s2 in rk3.GetSubKeyNames()) {
                        if(_rx.Match(s2).Success) {
                            RegistryKey rk4 = rk3.OpenSubKey(s2);
                            foreach(String s3 in rk4.GetSubKeyNames()) {
                                RegistryKey rk5 = rk4.OpenSubKey(s3);
                                RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                                if(rk6 != null) {
                                    comList.Add((String)rk6.GetValue("PortName"));
                                }
                            }
                        }
                    }
                }
            } catch(Exception ex) {

            }
            return comList;
        }
        /// <summary>
        /// 字节数组转换数据结构
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="structType"></param>
        /// <param name="startnum">第几个字节节点开始转换</param>
        /// <returns></returns>
        public static object BytesToStruct(Byte[] bytes, Type structType, int startnum) {
            // Copies Marshal.SizeOf(structType) bytes from startnum into unmanaged memory and
            // marshals them into the struct. startnum plus that size must not pass the array's
            // end, or Marshal.Copy throws. The buffer is freed either way.
            int size = Marshal.SizeOf(structType);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try {
                Marshal.Copy(bytes, startnum, buffer, size);
                return Marshal.PtrToStructure(buffer, structType);
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Adds the separator after every byte, the last one included, so {0x0A, 0xFF} with ":"
        /// gives "0A:FF:".
        /// </summary>
        public static String ByteToHex(Byte[] bytes, String str) {
            String returnStr = "";
            foreach(Byte b in bytes) {
                returnStr += b.ToString("X2") + str;
            }
            return returnStr;
        }
        public static String ByteToHex(Byte[] bytes) {
            return ByteToHex(bytes, " ");

        }
    }
}
