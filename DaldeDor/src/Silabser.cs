/*
 * Enumerates serial port names through raw registry calls, and wraps one SerialPort that follows
 * USB insert and remove events for a single VID/PID pair. When a matching device is inserted, the
 * USB handler disconnects, then InitPort rebuilds comList by keeping only the registry-listed
 * ports for that VID/PID that are currently present; OpenDev then opens one of them. Each read of
 * received bytes is raised through DataChanged as an exact-size array, and insert or remove events
 * are raised through DeviceStatusChanged. InitPort must run before OpenDev, and the baseStream
 * captured on a successful open decides which SafeDisconnect overload is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using usbMonitor;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Management;
using System.Text.RegularExpressions;
using System.IO;

namespace DaldeDor
{
    /// <summary>
    /// 一些注册表操作
    /// </summary>
    class Comstatic
    {
        /// <summary>
        /// 获取串口所有可使用串口号
        /// </summary>
        /// <returns>string[]</returns>
        public static string[] GetSerialPortNames()
        {
            // The method always returns a non-null array: it is empty when the key cannot be
            // opened or holds no COM values, and it keeps whatever was gathered if an exception
            // stops the loop.
            string[] names = null;
            List<string> list = new List<string>();
            //打开的注册表项句柄
            int hKey = -1;
            // Predefined root handle passed as uint, because RegOpenKey is declared with a uint
            // hKey.
            uint HKEY_LOCAL_MACHINE = 0x80000002;
            // Starts nonzero so the finally block closes hKey only when RegOpenKey actually
            // succeeded.
            int regRst = -1;
            try
            {
                // Under this key each value maps a serial device to its port, and the port name is
                // in the value data rather than the value name.
                regRst = RegOpenKey(HKEY_LOCAL_MACHINE, "Hardware\\DEVICEMAP\\SERIALCOMM", ref hKey);
                if (regRst == 0)
                {
                    //循环枚举SERIALCOMM下的值内容，并将其中包含“COM”字符串的值添加到list中。

                    //枚举项序号，从0开始依次增加。
                    int i = 0;
                    //声明值名称并预存255个半角空格
                    int size = 255;
                    // The loop ends only when RegEnumValue returns this code.
                    int ERROR_NO_MORE_ITEMS = 259;
                    // With VBByRefStr marshalling, the padded strings serve as the receive
                    // buffers, and cchValueName and lpcbData give the API their size.
                    string valueName = "".PadRight(size, ' ');//"".PadRight(len, ' ');创建长度为len的半角空格字符串。
                    // Both counts are in/out: capacity before the call and returned length after
                    // it, so they are reset to size at the end of every pass.
                    int cchValueName = size, lpcbData = size;

                    //声明值数据并预存255个半角空格
                    string lpData = "".PadRight(size, ' ');
                    //返回259表示没有更多数据可用
                    while (RegEnumValue(hKey, i, ref valueName, ref cchValueName, 0, 0, ref lpData, ref lpcbData) != ERROR_NO_MORE_ITEMS)
                    {
                        // After the call lpcbData holds the byte length of the data, i.e. the port
                        // name such as "COM4". The value name itself is not used.
                        if (lpcbData > 0)
                        {
                            //返回的lpcbData可能包含结尾的空字符
                            if (lpData[lpcbData - 1] == 0) lpcbData--;

                            //截取lpData中从开始到lpcbData-1字符的子字符串（不含lpData[lpcbData-1]）。类似“COM4"
                            string strValueName = lpData.Substring(0, lpcbData);

                            //使用正则表达式验证串口名格式
                            string searchPattern = @"COM[1-9][0-9]{0,2}";
                            // The pattern needs a first digit of 1-9 and allows up to two more
                            // digits, so it accepts COM1 to COM999 in any case; for example
                            // "COM12" yields "COM12".
                            if (System.Text.RegularExpressions.Regex.IsMatch(strValueName, searchPattern, RegexOptions.IgnoreCase))
                            {
                                //不区分大小写匹配，用来分解出“com4xxxxxxxx”中的“com4”
                                strValueName = System.Text.RegularExpressions.Regex.Match(strValueName, searchPattern, RegexOptions.IgnoreCase).Value;
                                strValueName = strValueName.Trim(new char[] { '(', ')' });
                                // Duplicates are not filtered; each matching value adds one entry.
                                list.Add(strValueName);
                            }
                        }
                        // The index advances whether or not the value matched, so non-COM values
                        // are passed over.
                        i++;

                        //重置变量
                        valueName = "".PadRight(size, ' ');//"".PadRight(len, ' ');创建长度为len的半角空格字符串。
                        cchValueName = size; lpcbData = size;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Closes only the handle opened by this call.
                if (regRst == 0)
                    RegCloseKey(hKey);
            }
            // For example, values "COM3" and "COM4" give {"COM3","COM4"}.
            if (list.Count == 0)
                names = new string[0];
            else
                names = list.ToArray();
            return names;
        }
        /// <summary>
        /// 关闭注册表
        /// </summary>
        /// <param name="hKey">已打开的注册表项的句柄</param>
        /// <returns>指示操作成功与否的整数。如果调用返回零，则说明操作成功。</returns>
        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern int RegCloseKey(int hKey);

        /// <summary>
        /// 打开指定的注册表项
        /// </summary>
        /// <param name="hKey">预定义的根键，例如HKEY_LOCAL_MACHINE</param>
        /// <param name="lpSubKey">要打开的子项名称</param>
        /// <param name="phkResult">如果操作成功，则接收打开项的句柄</param>
        /// <returns>返回0则打开成功</returns>
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern int RegOpenKey(uint hKey, string lpSubKey, ref int phkResult);

        /// <summary>
        /// 枚举指定项的各个值，一次枚举一项.
        /// </summary>
        /// <param name="hKey">已打开的注册表项的句柄</param>
        /// <param name="dwIndex">要枚举的值的序号</param>
        /// <param name="lpValueName">用于接收值名称的缓冲区</param>
        /// <param name="lpcbValueName">值名称缓冲区的长度</param>
        /// <param name="lpReserved">保留（永远为零）</param>
        /// <param name="lpType">值类型代码</param>
        /// <param name="lpData">用于接收值数据的缓冲区</param>
        /// <param name="lpcbData">调用前为数据缓冲区的长度，调用后为返回的数据长度</param>
        /// <returns>返回指示操作成功与否的整数。返回零该操作成功，返回259则表示没有更多数据可用。</returns>
        [DllImport("advapi32.dll", EntryPoint = "RegEnumValueA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern int RegEnumValue(int hKey, int dwIndex, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpValueName, ref int lpcbValueName, int lpReserved, int lpType, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpData, ref int lpcbData);
    }
    /// <summary>
    /// 西拉串口开发类，支持USB设备的热插拔
    /// </summary>
    public class Silabser
    {
        /// <summary>
        /// Subscribers receive exactly the bytes returned by one Read, at most 1024 per call.
        /// </summary>
        public delegate void SilabserChangedEventHandler(byte[] data); //定义一个delegate类型用于引用要串口数据变化后进行反馈的函数
        /// <summary>
        /// 端口进入插拔状态
        /// </summary>
        /// <param name="status">插拔状态</param>
        public delegate void DeviceStatusChangedEventHandler(DeviceStatus status);

        /// <summary>
        /// 端口插拔状态
        /// </summary>
        public enum DeviceStatus
        {
            /// <summary>
            /// 设备插入
            /// </summary>
            Insert,
            /// <summary>
            /// 设备拔出
            /// </summary>
            PullOut,
        }

        /// <summary>
        /// Starts empty. InitPort replaces it with the matching ports that are present, and a
        /// failed Open in OpenDev clears it, so a later OpenDev does nothing until InitPort runs
        /// again.
        /// </summary>
        private List<string> comList = new List<string>();
        #region

        /// <summary>
        /// 为获取Pid赋值
        /// </summary>
        private System.UInt16 pid = 0xea60;

        /// <summary>
        /// 为获取Vid赋值
        /// </summary>
        private System.UInt16 vid = 0x10c4;

        /// <summary>
        /// 获取或设置USB设备的Pid
        /// </summary>
        public ushort Pid
        {
            get { return pid; }
            // A new Pid or Vid is used by the next USB event check and the next InitPort; the
            // current comList is not rebuilt.
            set { pid = value; }
        }

        /// <summary>
        /// 获取或设置USB设备的Vid
        /// </summary>
        public ushort Vid
        {
            get { return vid; }
            set { vid = value; }
        }

        /// <summary>
        /// 获取端口与USB设备匹配的端口集合
        /// </summary>
        public List<string> ComList
        {
            // Returns the live list. InitPort clears the old list before swapping in a new one, so
            // a reference taken earlier becomes empty rather than keeping old names.
            get { return comList; }
        } 
        #endregion

        /// <summary>
        /// 获取SerialPort对象
        /// </summary>
        public SerialPort Port
        {
            // The same SerialPort instance is reused across reconnects; only its PortName changes.
            get { return port; }
        }

        /// <summary>
        /// 串口数据变化触发事件
        /// </summary>
        public event SilabserChangedEventHandler DataChanged;

        /// <summary>
        /// 设备状态变化引发事件
        /// </summary>
        public event DeviceStatusChangedEventHandler DeviceStatusChanged;

        /// <summary>
        /// 获得设备连接状态
        /// </summary>
        public bool IsConnect
        {
            // Set true after a successful Open in OpenDev, and false by SafeDisconnect and
            // closeDev.
            get { return isConnect; }
        }
        #region 初始化变量
        /// <summary>
        /// 定义SerialPort类型
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// 定义设备连接状态 true && false
        /// </summary>
        private bool isConnect;

        /// <summary>
        /// USB检测类
        /// </summary>
        private USBMonitor myusb;
        /// <summary>
        /// Captured when a port opens and never reset to null here, so after the first successful
        /// open SafeDisconnect always takes the stream overload.
        /// </summary>
        private Stream baseStream;
        /// <summary>
        /// The constructor does not open anything. The handler only reacts to creation and deletion
        /// events, so for a device that is already plugged in the caller must call InitPort and
        /// OpenDev itself.
        /// </summary>
        public Silabser()
        {
            port = new SerialPort();
            myusb = new USBMonitor();
            //设定时间间隔为1秒
            myusb.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 1));
            //设定波特率
            port.BaudRate = 115200;
            // SerialPort raises DataReceived on a secondary thread, so DataChanged subscribers run
            // off the caller's thread.
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        /// <summary>
        /// The handler is registered for both insertion and removal and tells them apart by the WMI
        /// event class name. Devices with another VID/PID are ignored, and each matching device in
        /// one event repeats the work. Insert does not open the port; a subscriber must call
        /// OpenDev.
        /// </summary>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                foreach (USBControllerDevice myDevice in USBMonitor.WhoUSBControllerDevice(e))
                {
                    if (myDevice.VID == vid && myDevice.PID == pid)
                    {
                        try
                        {
                            // Disconnecting first leaves the reused port closed, so OpenDev's
                            // IsOpen check lets a subscriber reopen it on the rebuilt list.
                            SafeDisconnect();
                            InitPort();
                            // The null check covers the case where the event has no subscribers.
                            if (DeviceStatusChanged != null)
                            {
                                DeviceStatusChanged(DeviceStatus.Insert);
                            }
                        }
                        catch (Exception ee)
                        {
                            // Exceptions from disconnecting, InitPort or a subscriber are written
                            // to the console and do not end the loop.
                            System.Console.Write(ee.Message + "\r\n" + ee.StackTrace);
                        }
                        

                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                foreach (USBControllerDevice myDevice in USBMonitor.WhoUSBControllerDevice(e))
                {
                    if (myDevice.VID == vid && myDevice.PID == pid)
                    {
                        try
                        {
                            // On removal comList is not rebuilt; it keeps the old names until the
                            // next InitPort.
                            SafeDisconnect();
                            if (DeviceStatusChanged != null)
                            {
                                DeviceStatusChanged(DeviceStatus.PullOut);
                            }
                        }
                        catch (Exception ee)
                        {
                            System.Console.Write(ee.Message + "\r\n" + ee.StackTrace);
                        }
                      
                    }
                }
            }
        }
        #endregion

        

        public USBMonitor USBmonitor
        {
            get { return myusb; }
        }
        /// <summary>
        /// 安全的停止设备并断连
        /// </summary>
        public void SafeDisconnect()
        {
            // The overload is chosen by whether a stream was captured on an earlier open.
            if (baseStream != null)
            {
                myusb.SafeDisconnect(port, baseStream);
            }
            else
            {
                myusb.SafeDisconnect(port);
            }
            // Set false whatever the USBMonitor call did.
            isConnect = false;
        }
        /// <summary>
        /// 初始化端口
        /// </summary>
        public void InitPort()
        {
            // Both IDs are formatted as four uppercase hex digits to match the registry key names;
            // for example 0x00AB becomes "00AB".
            comList = ComPortNames(vid.ToString("X4"), pid.ToString("X4"));
            // The SERIALCOMM list holds only ports that are present now. Keeping only names found
            // in both lists drops stale instances returned by ComPortNames.
            string[] usbports = Comstatic.GetSerialPortNames();

            bool isfind = false;
            List<string> templist = new List<string>();
            if (usbports != null && usbports.Length > 0)
            {
                foreach (var item in usbports)
                {
                    if (comList.Contains(item))
                    {
                        templist.Add(item);
                        isfind = true;
                    }
                }
            }
            // templist is never null; this fallback runs only when the registry pass found no
            // match.
            if (templist == null || templist.Count == 0)
            {
                //如果注册表法找不到调用系统的串口名方法获取串口号
                usbports = SerialPort.GetPortNames();
                //只保留串口名中“COMn”部分
                string searchPattern = @"(COM[1-9][0-9]?)";
                // This pattern allows at most two digits, so "COM123" is reduced to "COM12", and
                // names that do not match stay unchanged.
                for (int i = 0; i < usbports.Length; i++)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(usbports[i], searchPattern, RegexOptions.IgnoreCase))
                    {
                        string strValueName = System.Text.RegularExpressions.Regex.Match(usbports[i], searchPattern, RegexOptions.IgnoreCase).Value;
                        strValueName.Trim(new char[] { '(', ')' });
                        usbports[i] = strValueName;
                    }
                }
                if (usbports != null && usbports.Length > 0)
                {
                    foreach (var item in usbports)
                    {
                        if (comList.Contains(item))
                        {
                            templist.Add(item);
                            isfind = true;
                        }
                    }
                }
            }
            // Clears the old list object, which is also what ComList handed out earlier, before
            // the new list replaces it.
            comList.Clear();
            comList = templist;
            if (!isfind)
                comList.Clear();
        }
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="bytes"></param>
        public void sendCommand(byte[] bytes)
        {
            // Forwards to SendBytes, so a null array or a closed port sends nothing.
            SendBytes(bytes);
        }

        //关闭串口
        public void closeDev()
        {
            // Leaves comList and baseStream as they are, so OpenDev can reopen without InitPort.
            if (port.IsOpen)
            {
                port.Close();
                isConnect = false;
            }
        }

        //打开指定串口
        public void OpenDev(string ComName)
        {
            // Nothing happens unless InitPort has produced at least one port; before InitPort the
            // list is empty.
            if (comList.Count > 0)
            {
                // If the port is already open, the call does nothing, even with a different
                // ComName.
                if (!port.IsOpen)
                {
                    try
                    {
                        //设置端口名

                        bool isfind = false;
                        // The comparison is exact and case-sensitive, so "com3" does not match
                        // "COM3".
                        foreach (var item in comList)
                        {
                            if (item == ComName)
                            {
                                isfind = true;
                            }
                        }
                        // If ComName is not in the list, nothing is opened.
                        if (isfind)
                        {
                            port.PortName = ComName;
                        }
                        else
                        {
                            return;
                        }
                    }
                    catch (Exception ee)
                    {
                    }
                    // A failed Open clears comList, so InitPort must run again before a retry.
                    try
                    {
                        //打开串口
                        port.Open();
                        isConnect = true;
                        // Kept for the stream overload of SafeDisconnect.
                        baseStream = port.BaseStream;
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine("打开端口错误：" + ee.Message);
                        comList.Clear();
                    }
                }
            }
        }

        //打开串口
        public void OpenDev()
        {
            // Always picks the first port that InitPort kept.
            if (comList.Count > 0)
            {
                if (!port.IsOpen)
                {
                    try
                    {
                        //设置端口名
                        port.PortName = comList[0];
                    }
                    catch (Exception ee)
                    {
                    }
                    try
                    {
                        //打开串口
                        port.Open();
                        isConnect = true;
                        baseStream = port.BaseStream;
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine("打开端口错误：" + ee.Message);
                        comList.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// 发送byte[]给设备
        /// </summary>
        /// <param name="bytes">要发送的数据</param>
        private void SendBytes(byte[] bytes)
        {
            // A null array or a closed port sends nothing.
            if (bytes != null && port.IsOpen)
            {
                try
                {
                    port.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ee)
                {
                }
            }
        }


        /// <summary>
        /// 接收到端口数据处理事件，返回一个byte[]
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // One call reads at most 1024 bytes; for example, with 30 bytes waiting, count is
                // 30.
                byte[] bt = new byte[1024];
                int count = port.Read(bt, 0, bt.Length);
                byte[] sz = new byte[count];
                // The exact-size copy keeps the unused tail of the 1024-byte buffer away from
                // subscribers.
                Array.Copy(bt, sz, count);
                if (DataChanged != null)
                {
                    DataChanged(sz);
                }
            }
            catch (Exception ee)
            {
            }
        }
        #region Utility

        /// <summary>
        /// 字符数组转换成16进制
        /// </summary>
        /// <param name="bytes">需要转换的字符数组</param>
        /// <param name="str">转换后每两位数之间的字符（空格或逗号等等符号）</param>
        /// <returns>转换后的字符串</returns>
        public static string ByteToHex(byte[] bytes, string str)
        {
            // The separator is also added after the last byte: {0x0A,0xFF} with " " gives "0A FF
            // ", and an empty array gives "".
            string strTmp = "";
            foreach (byte b in bytes)
            {
                strTmp += b.ToString("X2") + str;
            }
            return strTmp;
        }

        /// <summary>
        /// 字符数组转换成16进制
        /// </summary>
        /// <param name="bytes">需要转换的字符数组</param>
        /// <returns>转换后以空格分割的16进制字符串</returns>
        public static string ByteToHex(byte[] bytes)
        {
            // Uses a single space as the separator.
            return ByteToHex(bytes, " ");
        }

        /// <summary>
        /// 从注册表中查找与指定VID、PID的USB设备对应的串口名称（COM接口）
        /// </summary>
        /// <param name="VID">VID</param>
        /// <param name="PID">PID</param>
        /// <returns></returns>
        private static List<string> ComPortNames(string VID, string PID)
        {
            // The pattern is anchored at the start, and "." matches the one character between the
            // IDs; for example "00AB" and "1234" match "VID_00AB&PID_1234".
            String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();
            try
            {
                RegistryKey rk1 = Registry.LocalMachine;
                // Walks Enum\USB\<VID/PID key>\<instance>\Device Parameters and reads PortName
                // from each instance.
                RegistryKey rk2 = rk1.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
                foreach (String s3 in rk2.GetSubKeyNames())
                {
                    RegistryKey rk3 = rk2.OpenSubKey(s3);
                    // Every enumerator key is opened, but only the USB branch is searched.
                    if (s3 == "USB")
                    {
                        foreach (String s in rk3.GetSubKeyNames())
                        {
                            if (_rx.Match(s).Success)
                            {
                                RegistryKey rk4 = rk3.OpenSubKey(s);
                                foreach (String s2 in rk4.GetSubKeyNames())
                                {
                                    RegistryKey rk5 = rk4.OpenSubKey(s2);
                                    RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                                    // Every instance key of a matching device is added, including
                                    // adapters that are not plugged in now. A null PortName is
                                    // added as null. An instance without a "Device Parameters" key
                                    // is skipped.
                                    if (rk6 != null)
                                        comports.Add((string)rk6.GetValue("PortName"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
            }
            // The list can hold names of absent devices and null entries; InitPort filters it
            // against live port names. If the Enum tree cannot be read, whatever was gathered is
            // returned, possibly empty.
            return comports;
        }
        #endregion


    }
}
