/*
 * Collects meter frames from one of four links (a HID device, a Bluetooth LE link, a Silabser link
 * or a SerialPort) and decodes them into readings. The constructor picks the link in order of
 * preference: HID first, then Ble, then Silabser. Devtype then decides where sendmessage writes
 * and what commFlag reports. Serial, HID and BLE bytes all pass through possData, which cuts 0xAA
 * frames from the shared buffer, decodes them with MeterProtocol and raises DataChanged through
 * readinvoke. Silabser bytes go to _156analysis instead. sendmessage with datalog set starts a
 * one-second timer, and idleTicks is reset by every send and receive until a reading ends or the
 * link stays idle too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;
using MyHID;
using System.ComponentModel;
using ZenneZa;
using DaldeDor;
using df5000Analyze;


namespace DF_5000
{
    class ReadAndSendComData
    {
        private SerialPort comm;
        private df5000Analyze.MeterProtocol andata;
        private System.Timers.Timer timer;
        /// <summary>
        /// Holds bytes that do not yet form a complete frame, and carries them between calls to
        /// possData whichever link supplied them.
        /// </summary>
        private List<byte> buffer = new List<byte>(4096); //默认分配1页内存
        /// <summary>
        /// Last complete frame cut by possData; endReadData reads its byte 6, so at least one frame
        /// must have arrived before endReadData is called.
        /// </summary>
        private byte[] binary_data_1 = null;
        private Byte startByte = 0xAA;
        private bool Closing = false;//正在关闭串口，注意类似线程冲突问题
        private int nodataTime = 0;//计时器
        private bool Listening = false;
        private int datalogCount = 0;
        private long received_count = 0;//接收计数
        private StringBuilder builder = new StringBuilder();
        private MyHidClass myhidclass;
        /// <summary>
        /// Seconds counted by timer_Elapsed since the last send or receive; it is set back to zero
        /// by sends, serial and HID receipts, and possData.
        /// </summary>
        private int idleTicks = 0;
        public event DataChangedEventHandler DataChanged;
        public delegate void DataChangedEventHandler(object sender, int datamode, string info);
        /// <summary>
        /// The HID ids used by the constructor; LoadHID only tries to connect when it is given
        /// these same two values.
        /// </summary>
        private int pid = 0x5750;
        private int vid = 0x483;

        /// <summary>
        /// Joins multi-report HID dump data into one frame; it is cleared after each joined frame
        /// is passed on.
        /// </summary>
        private List<byte> hidhrlist = new List<byte>();
        private DevType Devtype = DevType.Serial;
        private BlueTooth bluetooth;
        private Silabser silabser;
        private _156Analysis._156analysis _156data;
        public ReadAndSendComData()
        {
            // Both loaders may set Devtype, but the chain below overrides them, so a connected HID
            // wins, then any Ble port, then any Silabser port.
            LoadBlue4();
            LoadSilabser();
            myhidclass = new MyHidClass();
            myhidclass.DataChanged += new MyHidClass.DataChangedEventHandler(myhidclass_DataChanged);
            // The ids must be set before ConncetDevice, which is tried once here.
            myhidclass.setHIDPIV_VID((short)pid, (short)vid);
            if (myhidclass.ConncetDevice())
            {
                Devtype = DevType.HID;
            }
            else if (bluetooth.ComList != null && bluetooth.ComList.Count > 0)
            {
                Devtype = DevType.Ble;
            }
            else if (silabser.ComList != null && silabser.ComList.Count > 0)
            {
                Devtype = DevType.Silabser;
            }
            andata = new df5000Analyze.MeterProtocol();
            _156data = new _156Analysis._156analysis();
            comm = new SerialPort();
            comm.WriteTimeout = 2000;

            comm.BaudRate = 115200;
            comm.DataBits = 8;
            comm.DataReceived += comm_DataReceived;
            // Ticks once a second. timer_Elapsed counts the ticks in idleTicks, and any received
            // or sent data resets the count.
            timer = new System.Timers.Timer(1000);
            // Not started here: sendmessage enables it when datalog is true, and
            // sendmessage(string) enables it on the serial path.
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
        }

        private void LoadBlue4()
        {
            bluetooth = new BlueTooth();
            bluetooth.DataChanged += new BlueTooth.BLEChangedEventHandler(bluetooth_DataChanged);
            InitBlePort();
        }
        public void InitBlePort()
        {
            // Public so the port list can be scanned again later; a non-empty list switches the
            // active link to Ble.
            bluetooth.InitPort();
            if (bluetooth.ComList.Count > 0)
                Devtype = DevType.Ble;
        }

        private void LoadSilabser()
        {
            silabser = new Silabser();
            silabser.DataChanged += new Silabser.SilabserChangedEventHandler(silabser_DataChanged);
            InitSilabserPort();
        }

        public void InitSilabserPort()
        {
            silabser.InitPort();
            if (silabser.ComList.Count > 0)
            {
                Devtype = DevType.Silabser;
            }
        }

        private void silabser_DataChanged(byte[] data)
        {
            // Silabser bytes skip possData, so they raise no DataChanged from this class and do
            // not reset idleTicks.
            _156data.passData(data);
        }

        private void bluetooth_DataChanged(object sender, byte[] data,ushort handle)
        {
            possData(data);
        }

        public BlueTooth BleTooth
        {
            get { return bluetooth; }
        }

        public Silabser propSilabser
        {
            get { return silabser; }
        }
        public _156Analysis._156analysis _156Analysis
        {
            get { return _156data; }
        }
        void myhidclass_DataChanged(object sender, byte[] databytes)
        {
            try
            {
                
                idleTicks = 0;
                // Byte 6 from 1 to 50 marks a dump report that may be split across several HID
                // reports; any other value is passed on as it is.
                if (databytes[6] > 0 && databytes[6] < 51)//读取转储数据
                {
                    int xl = databytes[5] >> 4;
                    // The cast to byte drops the high nibble, so xm is the low nibble of byte 5
                    // and xl is its high nibble. With byte 5 = 0x32, xl = 3 and xm = 2, so reports
                    // keep being collected; 0x33 gives xm = xl and the joined frame is sent on.
                    int xm = (byte)(databytes[5] << 4) >> 4;
                    // The first report is kept whole. Each later report adds only the bytes
                    // between its 7-byte header and its last 2 bytes, inserted before the first
                    // report's last two bytes. Two 64-byte reports therefore join into 64 + 55 =
                    // 119 bytes.
                    if (hidhrlist.Count == 0)
                        hidhrlist.AddRange(databytes);
                    else
                    {
                        byte[] bytedata = new byte[databytes.Length - 2 - 7];
                        Array.Copy(databytes, 7, bytedata, 0, bytedata.Length);
                        hidhrlist.InsertRange(hidhrlist.Count - 2, bytedata);
                    }
                    if (!(xm < xl))
                    {
                        byte[] hidbytes = hidhrlist.ToArray();
                        // Byte 1 is rewritten to the joined length so that possData takes the
                        // array as one frame; only the low 8 bits of the length fit.
                        hidbytes[1] = (byte)hidbytes.Length;

                        possData(hidbytes);
                        hidhrlist.Clear();
                    }

                }
                else
                    possData(databytes);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false without trying when the ids differ from the fixed pid and vid.
        /// </summary>
        public bool LoadHID(int pid,int vid)
        {
            if (this.pid == pid && this.vid == vid)
            {
                bool result = myhidclass.ConncetDevice();
                if (result)
                {
                    Devtype = DevType.HID;
                }
                return result;
            }
            else
            {
                return false;
            }
        }
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            idleTicks++;
            // The 21st tick with no activity, about 21 seconds, stops the timer and reports "err"
            // with null readings and -1.
            if (idleTicks > 20)
            {
                timer.Enabled = false;
                readinvoke(null, -1, "err");//no data received!
            }
        }
        public bool commFlag
        {
            get
            {
                // The getter reports the connection state of the active link only.
                if (Devtype == DevType.HID)
                    return myhidclass.HIDIsOpen;
                else
                      if (DeviceType == DevType.Ble)
                    return bluetooth.IsConnect;
                else
                    if (DeviceType == DevType.Silabser)
                    {
                        return silabser.IsConnect;
                    }
                    else
                return comm.IsOpen;
            }
            set
            {
                // Setting the value always switches the active link to Serial before the port is
                // opened or closed. Exceptions are swallowed, so a failed open shows up only as a
                // false getter.
                Devtype = DevType.Serial;
                try
                {
                    if (value)
                    {
                        if (!comm.IsOpen)
                            comm.Open();
                    }
                    else
                    {
                        if (comm.IsOpen)
                        {
                            comm.Close();
                            // Waits one second after closing before returning to the caller.
                            System.Threading.Thread.Sleep(1000);
                        }

                    }
                }
                catch
                {
                }
            }
        }
        public enum DevType
        {
            HID,
            Serial,
            Ble,Silabser
        }
        public DevType DeviceType
        {
            get { return Devtype; }
        }

        public void closeHID()
        {
            // Does nothing unless HID is the active link.
            if (Devtype == DevType.HID)
                myhidclass.Close();
        }

        public int commBaudrate
        {
            get
            {
                return comm.BaudRate;
            }
        }
        public string comPortName
        {
            get
            {
                return comm.PortName;
            }
            set
            {
                // Ignores "COM1" and empty names.
                if (comm != null && value != "COM1" && value != "")
                    comm.PortName = value;
            }
        }
        /// <summary>
        /// Runs on a SerialPort worker thread and reads exactly the bytes counted as available at
        /// that moment.
        /// </summary>
        void comm_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            if (Closing) return;//如果正在关闭，忽略操作
            try
            {
                idleTicks = 0;
                nodataTime = 0;
                Listening = true;//设置标记，说明已经开始处理数据
                int r = comm.BytesToRead;
                byte[] buf = new byte[r];
                received_count += r;
                //读取出串口缓冲区的数据    
                comm.Read(buf, 0, r);
                possData(buf);
            }
            finally
            {
                Listening = false;    //我用完了，ok了
            }
        }

        /// <summary>
        /// A frame starts with 0xAA, and byte 1 is the whole frame length including those two
        /// bytes. For example, AA 09 02 00 38 58 FF 02 44 is one 9-byte frame. Bytes before a 0xAA,
        /// and a 0xAA whose length is below 7 (byte 6 is decoded), are dropped, and a partial frame
        /// waits in buffer for the next call.
        /// </summary>
        private void possData(byte[] buf)
        {
            idleTicks = 0;
            bool isData = false;
            buffer.AddRange(buf);
            // Two bytes are needed to see the start byte and the length. For example, a buffer of
            // 01 AA 05 AA 09 … drops 01, then drops the AA whose length 5 is too small, and then
            // waits for all 9 bytes of the frame that follows.
            while (buffer.Count >= 2)//完整数据包最小为2个字节
            {
                if (buffer[0] == startByte && buffer[1] > 6)//包头
                {
                    //这里是数据包不完全的情况，不急于处理，等待搜到完整数据包再处理
                    int packageLen = buffer[1];
                    if (buffer.Count < packageLen)
                    {
                        break;
                    }

                    // Each complete frame is decoded as soon as it is cut from the buffer, so
                    // several frames completed in one call each give their readings.
                    binary_data_1 = new byte[packageLen];
                    buffer.CopyTo(0, binary_data_1, 0, packageLen);
                   
                    isData = true;

                    //边接收边处理数据  
                    buffer.RemoveRange(0, packageLen);
                    if (isData)
                    {
                        var data = "";
                        foreach (var b in binary_data_1)
                            data += b.ToString("X2") + " ";
                        System.Console.WriteLine(data);

                        string result = "";
                        // MeterProtocol fills result. The value "read1" marks the end of a reading
                        // and stops the idle timer.
                        List<MeterReading> listOutAnalyzeData = andata.listdata(ref result, binary_data_1);
                        if (result == "read1")
                        {
                            if (timer.Enabled)// 对计时器是否在计时 加一个判断. 
                            {
                                timer.Enabled = false;

                            }
                    
                        }

                        // Frames that decode to no readings raise no event.
                        if (listOutAnalyzeData.Count > 0)
                        {
                            readinvoke(listOutAnalyzeData, binary_data_1[6], result);
                        }

                    }
                }
                //这里是核对起始字节是否准确，不是则继续核对，是则等待搜完一个整包再处理
                else
                {
                    buffer.RemoveAt(0);
                }
            }

            builder.Remove(0, builder.Length);
        }
        /// <summary>
        /// result is always "read1", so this stops the idle timer and raises DataChanged with null
        /// readings and byte 6 of the last frame.
        /// </summary>
        public void endReadData()
        {
            var result = "read1";

            if (result == "read1")// 对计时器是否在计时 加一个判断. 
            {
                if (timer.Enabled)
                {
                    timer.Enabled = false;

                }

            }

            readinvoke(null, binary_data_1[6], result);
        }
        /// <summary>
        /// Delivers only when the target of the DataChanged handler implements ISynchronizeInvoke,
        /// such as a Form; otherwise nothing is raised. From serial, HID or timer threads it queues
        /// the call with BeginInvoke. The readings list travels in the sender slot, byte6 as
        /// datamode and the message as info.
        /// </summary>
        private void readinvoke(List<MeterReading> listOutAnalyzeData, int byte6, string errmessage)
        {
            if (DataChanged.Target is ISynchronizeInvoke)//跨线程控制问题
            {
                ISynchronizeInvoke obj = DataChanged.Target as ISynchronizeInvoke;
                if (obj.InvokeRequired)
                {
                    object[] args = { listOutAnalyzeData, byte6, errmessage };
                    obj.BeginInvoke(DataChanged, args);
                }
                else
                {
                    DataChanged(listOutAnalyzeData, byte6, errmessage);
                }
            }
        }

        public void setComPortName(string name)
        {
            // 如果串口未打开,则赋值.
            if (comm != null && comm.IsOpen == false) 
                comm.PortName = name;
        }

        /// <summary>
        /// Writes to whichever link Devtype names. Returns an empty string on success and the
        /// time-out message on any exception.
        /// </summary>
        public string sendmessage(byte[] buffer, bool datalog)
        {
            string returnMessage = "";
            try
            {
                idleTicks = 0;
                if (Devtype == DevType.Serial)
                {
                    // Clears pending serial bytes in both directions so that stale input is not
                    // read as the reply. Bytes already held in the frame buffer stay there.
                    comm.DiscardOutBuffer();
                    comm.DiscardInBuffer();

                    comm.Write(buffer, 0, buffer.Length);
                }
                else if (Devtype == DevType.HID)
                {
                    myhidclass.sendbytes(buffer);

                }
                else if (Devtype == DevType.Ble)
                {
                    bluetooth.SendBleByte(buffer);
                }
                else if(Devtype==DevType.Silabser)
                {
                    silabser.sendCommand(buffer);
                }
                // Only reading requests start the idle timer.
                if (datalog)//如果读取数据 开始计时.
                {
                    timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                returnMessage = "Write time out,please try again";
                Console.WriteLine("发送错误：" + ex.Message);
            }
            return returnMessage;
        }
        public void setLanguage(string language)
        {
            // Passes the language straight to MeterProtocol.
            andata.setLanguage(language);
        }

        /// <summary>
        /// 发送命令
        /// </summary>
        /// <param name="msg"></param>
        public void sendmessage(string msg)
        {
            // Serial only, whatever Devtype is, and skipped entirely while the port is closed.
            if (comm.IsOpen)
            {
                try
                {
                    // A timer that is already running keeps its count; idleTicks is reset only
                    // when the timer is started here.
                    if (!timer.Enabled)
                    {
                        idleTicks = 0;
                        timer.Enabled = true;
                    }
                    // Hex text is parsed two characters per byte, so "AA0902" becomes AA 09 02.
                    // With an odd length the last Substring throws, the catch swallows it, and
                    // nothing is sent.
                    byte[] buffer = new byte[msg.Length / 2];
                    for (int i = 0; i < msg.Length; i += 2)
                    {
                        buffer[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);
                    }
                    comm.DiscardOutBuffer();
                    comm.DiscardInBuffer();
                    comm.Write(buffer, 0, buffer.Length);


                }
                catch
                {
                }
            }
        }
    }
}
