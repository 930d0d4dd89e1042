/*
 * Builds the window from rows of controls and, once it has loaded, one ReadAndSendComData that
 * owns every link. Button handlers turn the address, group range and interval into command bytes
 * through MeterProtocol or the 156 analyser, and pass them to SendAndShow, which reports on the
 * status line. Replies come back as events: DataChanged fills the reading list and, at the end of
 * a read, the statistics box; 156 packets fill the packet list; BLE and Silabser events refresh
 * the link label. comData is null until OnLoad, so every handler that touches it relies on the
 * window having loaded.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using _156Analysis;
using DaldeDor;
using DF_5000;
using df5000Analyze;
using ZenneZa;

namespace DF_5000Meter
{
    /// <summary>
    /// The main window: makes the link (ReadAndSendComData), shows which one it found, and drives
    /// its jobs; messages go to the status line at the bottom.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Null from construction until OnLoad creates it and never replaced after that, so all
        /// link and device state lives in this one object.
        /// </summary>
        private ReadAndSendComData comData;
        private readonly Statistics statistics = new Statistics();
        /// <summary>
        /// Every reading received since the last ClearReadings; read1 statistics are taken over all
        /// of it, so it must be cleared before each new read.
        /// </summary>
        private readonly List<MeterReading> readings = new List<MeterReading>();
        /// <summary>
        /// Fills the window; each Row adds a child with a flow break, so rows stack top to bottom
        /// and the two lists and the statistics box come after the last row.
        /// </summary>
        private readonly FlowLayoutPanel panel = new FlowLayoutPanel();
        private readonly Label linkLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly ComboBox portBox = new ComboBox();
        private readonly TextBox addressBox = new TextBox();
        private readonly ComboBox addressTypeBox = new ComboBox();
        private readonly NumericUpDown firstGroup = new NumericUpDown();
        private readonly NumericUpDown lastGroup = new NumericUpDown();
        private readonly NumericUpDown intervalBox = new NumericUpDown();
        private readonly TextBox commandBox = new TextBox();
        private readonly ComboBox languageBox = new ComboBox();
        private readonly ComboBox bleDevices = new ComboBox();
        private readonly ComboBox command156Box = new ComboBox();
        private readonly ListView readingList = new ListView();
        private readonly ListBox packetList = new ListBox();
        private readonly TextBox statisticsBox = new TextBox();

        public MainForm()
        {
            Icon = Properties.Resources.meter;
            Text = "DF-5000 Meter";
            Width = 900;
            Height = 680;
            panel.Dock = DockStyle.Fill;
            statusLabel.Dock = DockStyle.Bottom;
            Controls.Add(panel);
            Controls.Add(statusLabel);

            linkLabel.AutoSize = true;
            Row(linkLabel, NewButton(WinFormStrings.Again, Rescan));
            // Port names are read only once here; with none, nothing is selected and ConnectClick
            // passes an empty port name.
            portBox.Items.AddRange(SerialPort.GetPortNames());
            if (portBox.Items.Count > 0) portBox.SelectedIndex = 0;
            Row(portBox, NewButton(WinFormStrings.Button1_Connect, ConnectClick), NewButton(WinFormStrings.Button1_Disconnect, DisconnectClick));
            addressTypeBox.Items.AddRange(new object[] { "Hex", "No." });
            addressTypeBox.SelectedIndex = 0;
            // Chained assignments: all three start at 1, groups go up to 50, and the interval goes
            // up to 255, starting at 100.
            firstGroup.Minimum = lastGroup.Minimum = intervalBox.Minimum = 1;
            firstGroup.Maximum = lastGroup.Maximum = 50;
            intervalBox.Maximum = 255;
            intervalBox.Value = 100;
            firstGroup.Width = lastGroup.Width = intervalBox.Width = 60;
            Row(Caption(WinFormStrings.inputmeteraddress), addressBox, addressTypeBox, NewButton(WinFormStrings.getmeteraddress, GetAddressClick));
            Row(Caption(Properties.Resources.Grouprange), firstGroup, lastGroup, NewButton(WinFormStrings.Readinfo, ReadClick),
                NewButton(WinFormStrings.Stop, StopClick));
            Row(intervalBox, NewButton("Set interval", IntervalClick), commandBox,
                NewButton("Send", (s, e) => comData.sendmessage(commandBox.Text.Replace(" ", ""))));
            languageBox.Items.AddRange(new object[] { "English", "中文" });
            languageBox.SelectedIndex = 0;
            // Subscribed only after SelectedIndex is set above, so that first selection does not
            // reach comData while it is still null.
            languageBox.SelectedIndexChanged += (s, e) => comData.setLanguage(languageBox.SelectedIndex == 1 ? "zh-CN" : "en-US");
            bleDevices.Width = 240;
            // portBox is left editable so that a port missing from the list can still be typed in.
            addressTypeBox.DropDownStyle = languageBox.DropDownStyle = bleDevices.DropDownStyle = command156Box.DropDownStyle = ComboBoxStyle.DropDownList;
            Row(languageBox, Caption("BLE"), bleDevices, NewButton("Discover", (s, e) => comData.BleTooth.Discovery()),
                NewButton(WinFormStrings.Button1_Connect, BleConnectClick), NewButton(WinFormStrings.Button1_Disconnect, (s, e) => comData.BleTooth.DisConnectDev()));
            // Listed in Enum.GetValues order; Send156Click casts the selected index straight back
            // to a Command.
            command156Box.Items.AddRange(Enum.GetValues(typeof(Command)).Cast<object>().ToArray());
            command156Box.SelectedIndex = 0;
            Row(Caption("156"), command156Box, NewButton(WinFormStrings.GetAllGroup, Send156Click));

            readingList.View = View.Details;
            readingList.Size = new System.Drawing.Size(420, 300);
            foreach (string column in new[] { "Group", "Value", "Unit", "Mode" }) readingList.Columns.Add(column, 95);
            packetList.Size = new System.Drawing.Size(420, 300);
            statisticsBox.Multiline = true;
            statisticsBox.ReadOnly = true;
            statisticsBox.Size = new System.Drawing.Size(850, 60);
            panel.Controls.AddRange(new Control[] { readingList, packetList, statisticsBox });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Made once the window has its handle, so the links' events can be handed to it.
            comData = new ReadAndSendComData();
            comData.DataChanged += ComData_DataChanged;
            comData.BleTooth.DiscoveryChanged += BleTooth_DiscoveryChanged;
            comData.BleTooth.EventChanged += BleTooth_EventChanged;
            // These two events are queued to the window's thread with BeginInvoke, which needs the
            // handle; DataChanged and the BLE events run their handlers on whichever thread raises
            // them.
            comData._156Analysis.Send_156data += packet => BeginInvoke(new Action<DataPacket>(Show156Packet), packet);
            comData.propSilabser.DeviceStatusChanged += status => BeginInvoke(new Action<Silabser.DeviceStatus>(SilabserStatusChanged), status);
            ShowLink();
        }

        /// <summary>
        /// Closes HID, Silabser and BLE, then clears commFlag, the same flag DisconnectClick clears
        /// to drop a serial link.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            comData.closeHID();
            comData.propSilabser.closeDev();
            comData.BleTooth.ColseDev();
            comData.commFlag = false;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Each row sizes itself to its controls; the flow break after it starts the next Row on a
        /// new line.
        /// </summary>
        private void Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.Controls.AddRange(controls);
            panel.Controls.Add(row);
            panel.SetFlowBreak(row, true);
        }

        private static Label Caption(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            return label;
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Serial, and any type not named below, keeps the Lable36_Serial text, and while commFlag
        /// is true Connectflag2 replaces it. For example, a Ble link that has not yet linked shows
        /// "Ble: " followed by Lable36_BLE.
        /// </summary>
        private void ShowLink()
        {
            string text = WinFormStrings.Lable36_Serial;
            if (comData.DeviceType == ReadAndSendComData.DevType.HID) text = WinFormStrings.Lable36_HID;
            else if (comData.DeviceType == ReadAndSendComData.DevType.Ble) text = WinFormStrings.Lable36_BLE;
            else if (comData.DeviceType == ReadAndSendComData.DevType.Silabser) text = WinFormStrings.Lable36_OK;
            linkLabel.Text = comData.DeviceType + ": " + (comData.commFlag ? WinFormStrings.Connectflag2 : text);
        }

        /// <summary>
        /// Repeats the Silabser, BLE and HID setups in that order, then shows whichever link type
        /// comData reports afterwards.
        /// </summary>
        private void Rescan(object sender, EventArgs e)
        {
            comData.InitSilabserPort();
            comData.InitBlePort();
            comData.LoadHID(0x5750, 0x483);
            ShowLink();
        }

        /// <summary>
        /// A Silabser device is opened directly; any other type takes the typed port name and is
        /// opened by setting commFlag. The flag is read back afterwards, so if it stays false the
        /// status line names the port that did not open.
        /// </summary>
        private void ConnectClick(object sender, EventArgs e)
        {
            if (comData.DeviceType == ReadAndSendComData.DevType.Silabser)
            {
                comData.propSilabser.OpenDev();
                statusLabel.Text = comData.propSilabser.IsConnect ? WinFormStrings.Connectflag2 : WinFormStrings.Connectflag3;
            }
            else
            {
                comData.comPortName = portBox.Text;
                comData.commFlag = true;
                statusLabel.Text = comData.commFlag ? WinFormStrings.Connectflag2 : WinFormStrings.opencom + " " + portBox.Text;
            }
            ShowLink();
        }

        private void DisconnectClick(object sender, EventArgs e)
        {
            if (comData.DeviceType == ReadAndSendComData.DevType.Silabser) comData.propSilabser.closeDev();
            else comData.commFlag = false;
            statusLabel.Text = WinFormStrings.Connectflag1;
            ShowLink();
        }

        /// <summary>
        /// A null command is treated as a missing meter address: nothing is sent and the status
        /// line asks for one. sendmessage returns an empty string when the send succeeded,
        /// otherwise the error text shown after SendErr.
        /// </summary>
        private void SendAndShow(byte[] command, bool datalog)
        {
            if (command == null)
            {
                statusLabel.Text = WinFormStrings.inputmeteraddress;
                return;
            }
            string error = comData.sendmessage(command, datalog);
            statusLabel.Text = error == "" ? WinFormStrings.Readinfo + "..." : WinFormStrings.SendErr + ": " + error;
        }

        private void ReadClick(object sender, EventArgs e)
        {
            // Clearing first makes the read1 statistics cover this read only; true is passed as
            // datalog.
            ClearReadings();
            SendAndShow(MeterProtocol.getDataloggerByte(addressBox.Text, addressTypeBox.SelectedIndex, (int)firstGroup.Value, (int)lastGroup.Value), true);
        }

        private void GetAddressClick(object sender, EventArgs e)
        {
            ClearReadings();
            // Cleared here as well, because DataChanged adds any readings that arrive with or
            // after the address reply.
            SendAndShow(MeterProtocol.GetMeterAddress(), false);
        }

        private void ClearReadings()
        {
            readings.Clear();
            readingList.Items.Clear();
        }

        private void StopClick(object sender, EventArgs e)
        {
            try { comData.endReadData(); }
            catch (NullReferenceException) { statusLabel.Text = WinFormStrings.Parametererror; } // no frame decoded yet
        }

        private void IntervalClick(object sender, EventArgs e)
        {
            SendAndShow(MeterProtocol.setMeterByte(addressBox.Text, addressTypeBox.SelectedIndex, (int)firstGroup.Value, (int)intervalBox.Value, true), false);
        }

        /// <summary>
        /// The sender carries the decoded readings as a List&lt;MeterReading&gt;; any other sender,
        /// and any null entry, adds nothing. info names the outcome: "err" is a timeout with
        /// nothing taken, datamode 0x7F is an address reply, set0 or set1 is a saved setting, and
        /// read1 ends a datalog read.
        /// </summary>
        private void ComData_DataChanged(object sender, int datamode, string info)
        {
            if (info == "err")
            {
                statusLabel.Text = WinFormStrings.Readtimeout;
                return;
            }
            foreach (MeterReading reading in (sender as List<MeterReading> ?? new List<MeterReading>()).Where(r => r != null))
            {
                readings.Add(reading);
                readingList.Items.Add(new ListViewItem(new[] { reading.datagroup.ToString(), reading.dataStr, reading.Unit, reading.MeasurementMode }));
            }
            if (datamode == 0x7F)
            {
                // The address arrives spaced, as in "02 00 38 58", and is stored as 02003858,
                // ready for the next command.
                addressBox.Text = info.Replace(" ", "");
                statusLabel.Text = WinFormStrings.getmeteraddress + ": " + info;
            }
            else if (info == "set0" || info == "set1") statusLabel.Text = WinFormStrings.Savesuccessfully;
            else if (info == "read1")
            {
                // Taken over every reading since ClearReadings, so a read of groups 1 to 3 is
                // summed as one set, with an iron and non-iron line below the overall one.
                StatisticsObj s = statistics.inputarrdata(readings);
                statisticsBox.Text = Overall(s) + string.Format("\r\nIron {0}, avg {1}   Non-Iron {2}, avg {3}", s.IronCount, s.IronAvg, s.NoIronCount, s.NoIronAvg);
                statusLabel.Text = WinFormStrings.ALLGroup;
            }
        }

        private void BleTooth_DiscoveryChanged(object sender, string devname, string address)
        {
            // Each device is appended as its name, a space and its address; the first one is
            // selected so that Connect works without a choice being made.
            bleDevices.Items.Add(devname + " " + address);
            if (bleDevices.SelectedIndex < 0) bleDevices.SelectedIndex = 0;
        }

        private void BleTooth_EventChanged(object sender, BlueCmdCode bleEvent, byte status)
        {
            statusLabel.Text = "BLE: " + bleEvent + " (" + status + ")";
            ShowLink();
        }

        private void BleConnectClick(object sender, EventArgs e)
        {
            // The address is the text after the last space, so a name containing spaces still
            // gives it: "Gauge-1 0C:1A:10:00:00:01" connects to 0C:1A:10:00:00:01.
            if (bleDevices.SelectedItem != null) comData.BleTooth.ConnectDev(bleDevices.SelectedItem.ToString().Split(' ').Last());
        }

        private void Send156Click(object sender, EventArgs e)
        {
            // Cleared before sending, so the list holds only the packets that answer this command.
            packetList.Items.Clear();
            SendAndShow(comData._156Analysis.getCommandToByte((Command)command156Box.SelectedIndex), false);
        }

        private void Show156Packet(DataPacket packet)
        {
            packetList.Items.Add(string.Format("{0} values, limits {1}/{2}: {3}", packet.DataNumber, packet.HighLimit, packet.LowLimit, string.Join(" ", packet.Data)));
            // Unlike read1, these statistics cover only this packet's values, and each new packet
            // replaces the box.
            StatisticsObj s = statistics.inputarrdata(packet.Data);
            statisticsBox.Text = Overall(s);
        }

        private static string Overall(StatisticsObj s)
        {
            return string.Format("Count {0}  Max {1} (#{2})  Min {3} (#{4})  Avg {5}", s.AllCount, s.AllMaxNum, s.AllMaxNumIndex, s.AllMinNum, s.AllMinNumIndex, s.AllAvg);
        }

        private void SilabserStatusChanged(Silabser.DeviceStatus status)
        {
            // A Silabser device that has just been plugged in is opened at once; any other status
            // is only shown.
            if (status == Silabser.DeviceStatus.Insert) comData.propSilabser.OpenDev();
            statusLabel.Text = "Silabser: " + status + ", " + (comData.propSilabser.IsConnect ? WinFormStrings.Connectflag2 : WinFormStrings.Connectflag1);
            ShowLink();
        }
    }
}
