/*
 * Drives a BLE dongle that is attached as a serial port. It finds the dongle's COM port, opens it
 * at 115200 baud, sends command frames built by BlueToothCMD, and turns the bytes that come back
 * into events. InitPort keeps the registry ports for the VID/PID that are also present now, then
 * calls OpenDev, which opens the last of them and sends the device-init command. port_DataReceived
 * buffers incoming bytes, cuts them into frames and parses each with BlueToothBaseObjcs. It then
 * updates shared state (connect flag, discovery flag, saved address, write handle) and raises
 * DataChanged, DiscoveryChanged and EventChanged, usually on the serial worker thread.
 */
using System;
using usbMonitor;
using System.Collections.Generic;
using System.IO.Ports;


namespace ZenneZa
{
    public class BlueTooth : IDisposable
    {
        /// <summary>
        /// COM port names found for the VID/PID. After InitPort it holds only those also present
        /// now. OpenDev uses the last entry and clears the list when opening fails, so later
        /// OpenDev calls do nothing until InitPort runs again.
        /// </summary>
        private List<String> comList;
        /// <summary>Bytes read from the dongle that do not yet make a whole event.</summary>
        private List<Byte> received = new List<Byte>();
        /// <summary>
        /// Used only by SafeDisconnect and exposed through USBmonitor.
        /// </summary>
        private USBMonitor myusb = null;
        private SerialPort port;
        /// <summary>
        /// Set true by EstablishLink or any notification and false by TerminateLink. Closing the
        /// port does not reset it.
        /// </summary>
        private Boolean isConnect = false;
        private Boolean isDiscovery = false;
        /// <summary>
        /// The last address passed to ConnectDev. It is kept so a TerminateLink can reconnect to
        /// the same device.
        /// </summary>
        private String connectAddress = null;
        /// <summary>
        /// Set by DisConnectDev and cleared by ConnectDev. While true, a TerminateLink does not
        /// start a reconnect. DisConnectDev also runs after each DeviceInitDone, so this becomes
        /// true after every open.
        /// </summary>
        private Boolean userdis = false;

        /// <summary>
        /// Formatted by InitPort as four uppercase hex digits for the registry match, so 0x451
        /// becomes "0451". Change it through Pid/Vid before calling InitPort.
        /// </summary>
        private ushort pid = 0x16CA;
        private ushort vid = 0x451;

        /// <summary>
        /// Default handle for SendBleByte(bytes). A successful FindInfoRsp that carries a nonzero
        /// handle replaces it.
        /// </summary>
        private ushort writeHandle = 0x12;
        /// <summary>
        /// The handle that EstablishLink and LinkParamUpdate write the SendConnet bytes to.
        /// </summary>
        private ushort notificationHandle = 0x15;
        /// <summary>
        /// Set by LinkParamUpdate so that the next WriteRsp sends WriteHandle exactly once and then
        /// clears it.
        /// </summary>
        private Boolean notificationflag = false;
        private Boolean isdebug = false;

        /// <summary>
        /// Creates the serial port but does not open it. InitPort, or OpenDev after ComList is
        /// filled, must come next.
        /// </summary>
        public BlueTooth() {
            this.myusb = new USBMonitor();
            this.initSerial();
        }

        public UInt16 Pid {
            set {
                this.pid = value;
            }
            get {
                return this.pid;
            }
        }

        public UInt16 Vid {
            set {
                this.vid = value;
            }
            get {
                return this.vid;
            }
        }

        public SerialPort Port {
            get {
                return this.port;
            }
        }

        public USBMonitor USBmonitor {
            get {
                return this.myusb;
            }
        }

        public void SafeDisconnect() {
            this.myusb.SafeDisconnect(this.port);
        }

        /// <summary>
        /// Only closes the port. The DataReceived handler stays attached and the SerialPort object
        /// is not disposed.
        /// </summary>
        public void Dispose() {
            if(this.port != null && this.port.IsOpen) this.port.Close();
        }

        /// <summary>
        /// Matches ports in two passes. The first pass checks the SERIALCOMM registry list. Only if
        /// it finds nothing does a second pass check SerialPort.GetPortNames, with each name cut
        /// down to its "COMn" part. The result replaces comList and is then opened.
        /// </summary>
        public void InitPort() {
            this.comList = Tools.ComPortNames(this.vid.ToString("X4"), this.pid.ToString("X4"));
            String[] myportlist = Comstatic.GetSerialPortNames();

            Boolean iscomfind = false;
            List<String> listcom2 = new List<String>();
            if(myportlist != null && myportlist.Length != 0) {
                foreach(String port2 in myportlist) {
                    if(this.comList.Contains(port2)) {
                        listcom2.Add(port2);
                        iscomfind = true;
                    }
                }
            }
            if(listcom2 == null || listcom2.Count == 0) {
                myportlist = SerialPort.GetPortNames();
                // The regex match value leaves out the brackets, so "USB Serial (COM7)" becomes
                // "COM7". n can only be 1 to 99.
                String patternComX = @"(COM[1-9][0-9]?)";
                for(int i = 0; i < myportlist.Length; i++) {
                    if(System.Text.RegularExpressions.Regex.IsMatch(myportlist[i], patternComX, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                        String ComXString = System.Text.RegularExpressions.Regex.Match(myportlist[i], patternComX, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;
                        ComXString.Trim(new char[] { '(', ')' });
                        myportlist[i] = ComXString;
                    }
                }
                if(myportlist != null && myportlist.Length != 0) {
                    foreach(String port2 in myportlist) {
                        if(this.comList.Contains(port2)) {
                            listcom2.Add(port2);
                            iscomfind = true;
                        }
                    }
                }
            }
            // The registry list is replaced by the ports that are both registered for the VID/PID
            // and present now. If none are, comList is empty and OpenDev opens nothing.
            this.comList.Clear();
            this.comList = listcom2;
            if(!iscomfind) this.comList.Clear();
            this.OpenDev();
        }

        public List<String> ComList {
            get {
                return this.comList;
            }
        }

        public delegate void BLEChangedEventHandler(Object sender, Byte[] data, UInt16 handle);
        public delegate void BLEDiscoveryEventHandler(Object sender, String devname, String address);
        public delegate void BLEEventHandler(Object sender, BlueCmdCode bleEvent, Byte status);

        /// <summary>
        /// Carries a notification's payload bytes and attribute handle.
        /// </summary>
        public event BLEChangedEventHandler DataChanged;
        /// <summary>
        /// Carries a discovered device's name and colon-separated address. Either may be null if
        /// the frame had no usable name.
        /// </summary>
        public event BLEDiscoveryEventHandler DiscoveryChanged;
        /// <summary>
        /// Raised for every frame with its event code and status byte.
        /// </summary>
        public event BLEEventHandler EventChanged;

        /// <summary>
        /// Sets only the baud rate and the receive handler; the port name is set later by OpenDev.
        /// Any exception is swallowed, which would leave port null.
        /// </summary>
        private void initSerial() {
            try {
                this.port = new SerialPort();
                this.port.BaudRate = 115200;
                this.port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            } catch(Exception ex) {

            }

        }

        /// <summary>
        /// Runs on a SerialPort worker thread. Reads are joined and cut into events by their length
        /// byte (byte 2, which counts the bytes after it), so an event split across two reads waits
        /// for its rest, and each of several events in one read is parsed.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            // Reads only the bytes available now. The rest of a frame arrives in later callbacks
            // and waits in received.
            Int32 len = this.port.BytesToRead;
            Byte[] data = new Byte[len];
            port.Read(data, 0, len);
            this.received.AddRange(data);
            // With 12 bytes buffered and byte 2 equal to 6, the first 9 bytes form one frame and
            // the other 3 stay for the next pass or callback.
            while(this.received.Count >= 3 && this.received.Count >= this.received[2] + 3) {
                data = this.received.GetRange(0, this.received[2] + 3).ToArray();
                this.received.RemoveRange(0, data.Length);
                BlueToothBaseObjcs baseobj = new BlueToothBaseObjcs(data);
                switch(baseobj.Event) {
                    // Every completed init is followed by a disconnect command, which also sets
                    // userdis.
                    case BlueCmdCode.DeviceInitDone:
                        this.DisConnectDev();
                        break;
                    case BlueCmdCode.DeviceInformation:
                        if(this.DiscoveryChanged != null) {
                            Object[] arrobj = { this, baseobj.DevName, baseobj.DevAddress };
                            // If the handler's target needs a thread switch, the call is queued;
                            // otherwise it runs right here.
                            if(this.DelegateInvoke(this.DiscoveryChanged, arrobj) == false) {
                                this.DiscoveryChanged(this, baseobj.DevName, baseobj.DevAddress);
                            }
                        }
                        break;
                    // Any notification counts as proof of a live link, even if no EstablishLink
                    // was seen.
                    case BlueCmdCode.HandleValueNotification:
                        this.isConnect = true;
                        if(this.writeHandle == 0)
                            this.WriteHandle();
                        if(this.DataChanged != null) {
                            Object[] arrobj = { this, baseobj.DataValue, baseobj.Handle };
                            if(this.DelegateInvoke(this.DataChanged, arrobj) == false) {
                                this.DataChanged(this, baseobj.DataValue, baseobj.Handle);
                            }
                        }
                        break;
                    case BlueCmdCode.EstablishLink:
                        this.isConnect = true;
                        this.SendBleByte(BlueToothCMD.SendConnet(), this.notificationHandle);
                        break;
                    // The WriteRsp that answers this write then triggers WriteHandle through
                    // notificationflag.
                    case BlueCmdCode.LinkParamUpdate:
                        this.notificationflag = true;
                        this.SendBleByte(BlueToothCMD.SendConnet(), this.notificationHandle);
                        break;
                    // Reconnects automatically to the saved address unless the link was closed
                    // through DisConnectDev. Each drop retries again, with no limit.
                    case BlueCmdCode.TerminateLink:
                        this.isConnect = false;
                        if(this.connectAddress != null && this.connectAddress != "" && !this.userdis) {
                            this.ConnectDev(this.connectAddress);
                        }
                        break;
                    case BlueCmdCode.FindInfoRsp:
                        // A failed response, or one without a matching characteristic, leaves the
                        // current write handle unchanged.
                        if(baseobj.Status == 0 && baseobj.writeHandle != 0) {
                            this.writeHandle = baseobj.writeHandle;
                        }
                        break;
                    case BlueCmdCode.WriteRsp:
                        if(notificationflag) {
                            notificationflag = false;
                            this.WriteHandle();
                        }
                        break;
                    case BlueCmdCode.DeviceDiscoveryDone:
                        this.isDiscovery = false;
                        break;


                    default: break;
                }
                // Raised for every parsed frame, including ones already handled above; it is
                // queued when the handler's target needs a thread switch, and otherwise called
                // directly on this thread.
                if(this.EventChanged != null) {
                    Object[] arrobj = { this, baseobj.Event, baseobj.Status };
                    if(this.DelegateInvoke(this.EventChanged, arrobj) == false) {
                        this.EventChanged(this, baseobj.Event, baseobj.Status);
                    }
                }
            }
        }

        public Boolean SerialPortIsOpen {
            get {
                return port.IsOpen;
            }
        }

        /// <summary>
        /// Reflects only the last link event seen; it is not checked against the device.
        /// </summary>
        public Boolean IsConnect {
            get {
                return this.isConnect;
            }
        }

        /// <summary>
        /// Returns true only when the delegate's target is an ISynchronizeInvoke that needs
        /// invoking. In that case BeginInvoke queues the call and does not wait for it. Otherwise
        /// it returns false and the caller invokes directly. For an event with several handlers,
        /// Delegate.Target is the last handler's target, so that one target decides for all of
        /// them.
        /// </summary>
        private Boolean DelegateInvoke(Delegate deg, Object[] args) {
            if(deg.Target is System.ComponentModel.ISynchronizeInvoke) {
                System.ComponentModel.ISynchronizeInvoke isyn = deg.Target as System.ComponentModel.ISynchronizeInvoke;
                if(isyn.InvokeRequired) {
                    isyn.BeginInvoke(deg, args);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Saves the address for automatic reconnects. Any running discovery is stopped first, with
        /// a 100 ms pause before the connect command. A null or empty address builds no frame, so
        /// nothing is sent.
        /// </summary>
        public void ConnectDev(String address) {
            this.userdis = false;
            this.connectAddress = address;
            if(isDiscovery) {
                this.DisDiscovery();
                System.Threading.Thread.Sleep(100);
            }
            this.SendBytes(BlueToothCMD.Connect(address));
        }

        /// <summary>
        /// Marks the disconnect as user-requested before sending it, so the TerminateLink that
        /// follows does not reconnect.
        /// </summary>
        public void DisConnectDev() {
            this.userdis = true;
            this.SendBytes(BlueToothCMD.DisConnect());
        }

        /// <summary>
        /// Picks the last listed port, clears leftover bytes, opens the port and sends the init
        /// command. An invalid name is ignored at assignment and fails at Open, which clears
        /// comList. Returns whether the port ended up open.
        /// </summary>
        public Boolean OpenDev() {
            if(comList.Count > 0) {
                if(port.IsOpen == false) {
                    try {
                        port.PortName = comList[comList.Count - 1];
                    } catch(Exception ex) {

                    }
                    try {
                        // Part of an event left from an earlier link would be joined to the new ones.
                        this.received.Clear();
                        port.Open();
                        this.initDev();
                    } catch(Exception ex) {
                        this.comList.Clear();
                    }

                }
            }
            return port.IsOpen;
        }

        public void DisDiscovery() {
            if(!port.IsOpen)
                this.OpenDev();
            this.isDiscovery = false;
            this.SendBytes(BlueToothCMD.DisDeviceDiscovery());
        }

        /// <summary>
        /// The flag is set before the port is opened, so it stays true even if opening fails.
        /// </summary>
        public void Discovery() {
            this.isDiscovery = true;
            if(!port.IsOpen)
                this.OpenDev();
            this.SendBytes(BlueToothCMD.DeviceDiscovery());
        }

        public Boolean isDiscoveryDev {
            get {
                return this.isDiscovery;
            }
        }

        public void WriteHandle() {
            this.SendBytes(BlueToothCMD.WriteHandle());
        }

        public void SendBleByte(Byte[] bytes) {
            this.SendBleByte(bytes, this.writeHandle);
        }

        /// <summary>
        /// The handle is cut to 16 bits before it goes into the frame.
        /// </summary>
        public void SendBleByte(Byte[] bytes, int writeHandle) {
            this.SendBytes(BlueToothCMD.SendBytes(bytes, (UInt16)writeHandle));
        }

        public Boolean isDebug {
            get {
                return this.isdebug;
            }
            set {
                this.isdebug = value;
            }
        }

        /// <summary>
        /// Returns the open state after closing, so false means the port is closed.
        /// </summary>
        public Boolean ColseDev() {
            if(port.IsOpen) {
                port.Close();
            }
            return port.IsOpen;
        }

        /// <summary>
        /// The device answers with DeviceInitDone, which port_DataReceived follows with a
        /// disconnect.
        /// </summary>
        private void initDev() {
            if(port.IsOpen) {
                this.SendBytes(BlueToothCMD.GAP_DeviceInit());
            }
        }

        /// <summary>
        /// Prints each frame as hex on the console and then writes it. Nothing is sent for a null
        /// frame or a closed port, and write errors are swallowed.
        /// </summary>
        private void SendBytes(Byte[] bytes) {
            if(bytes != null && port.IsOpen) {
                try {
                    foreach(Byte b in bytes) {
                        Console.Write(b.ToString("X2") + " ");
                    }
                    Console.WriteLine();
                    port.Write(bytes, 0, bytes.Length);
                } catch(Exception ex) {

                }
            }
        }
    }
}
