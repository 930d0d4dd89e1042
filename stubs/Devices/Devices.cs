// STAND-IN for the devices, each speaking its protocol on standard input and output, which
// stubs/device.sh joins to a pseudo-terminal: `Devices.exe gauge`, the coating-thickness gauge
// (AA frames); `Devices.exe ble DROPFILE`, the BLE dongle (HCI) with two gauges behind it, which
// drops its link when DROPFILE appears; `Devices.exe 156`, the 156 meter (F2..F7 commands).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DeviceStandIns
{
    /// <summary>The gauge: answers frames AA len payload sum-hi sum-lo sent to its address.</summary>
    class Gauge
    {
        private readonly byte[] address;
        private readonly Action<byte[]> send;
        private readonly List<byte> input = new List<byte>();

        public Gauge(byte[] address, Action<byte[]> send) { this.address = address; this.send = send; }

        public static byte[] Frame(IEnumerable<byte> payload)
        {
            List<byte> frame = new List<byte> { 0xAA, 0 };
            frame.AddRange(payload);
            frame[1] = (byte)(frame.Count + 2);
            int sum = frame.Sum(b => b);
            frame.Add((byte)(sum >> 8));
            frame.Add((byte)sum);
            return frame.ToArray();
        }

        /// <summary>Group g's stored values: raw below 1000 and below 10000 (µm), below 20000 (mm), and a "----" one in every third group; top bit = non-ferrous.</summary>
        public static int[] Values(int g)
        {
            List<int> values = new List<int> { 300 + g * 10, 0x8000 | (2000 + g * 37), 12000 + g * 100 };
            if (g % 3 == 0) values.Add(0x8000 | 25000);
            return values.ToArray();
        }

        private byte[] Reply(byte kind, IEnumerable<int> values)
        {
            List<byte> payload = new List<byte>(address) { kind };
            foreach (int v in values) { payload.Add((byte)(v >> 8)); payload.Add((byte)v); }
            return Frame(payload);
        }

        public void Receive(byte[] data)
        {
            input.AddRange(data);
            while (input.Count > 0 && input[0] != 0xAA) input.RemoveAt(0);
            while (input.Count >= 2 && input.Count >= input[1])
            {
                byte[] frame = input.Take(input[1]).ToArray();
                input.RemoveRange(0, frame.Length);
                if (frame.Length >= 5 && (frame[frame.Length - 2] << 8 | frame[frame.Length - 1]) == frame.Take(frame.Length - 2).Sum(b => b))
                    Answer(frame);
                while (input.Count > 0 && input[0] != 0xAA) input.RemoveAt(0);
            }
        }

        private void Answer(byte[] frame)
        {
            if (frame.Length == 5 && frame[2] == 0x7F)
            {
                send(Reply(0x7F, new int[0]));
                for (int i = 1; i <= 3; i++) { Thread.Sleep(300); send(Reply(0x00, new[] { Values(i)[i % 2] })); }
                return;
            }
            if (frame.Length < 9 || !frame.Skip(2).Take(4).SequenceEqual(address)) return;
            List<byte> answer = new List<byte>();
            if (frame.Length == 11 && frame[6] >= 0x80)
                answer.AddRange(Reply(frame[8] == 60 || frame[8] == 61 ? (byte)0xFE : (byte)0xFD, new int[0]));
            else
            {
                int first = frame[6], last = frame.Length == 10 ? frame[7] : frame[6];
                for (int g = first; g <= last; g++) answer.AddRange(Reply((byte)g, Values(g)));
                answer.AddRange(Reply(0xFF, new int[0]));
            }
            send(answer.ToArray());
        }
    }

    /// <summary>The BLE dongle: HCI commands 01 op-lo op-hi len ..., events 04 FF len ev-lo ev-hi status ...</summary>
    class Dongle
    {
        private static readonly byte[][] Addresses = { new byte[] { 0x01, 0, 0, 0x10, 0x1A, 0x0C }, new byte[] { 0x02, 0, 0, 0x10, 0x1A, 0x0C } };
        private readonly Action<byte[]> send;
        private readonly List<byte> input = new List<byte>();
        private readonly Gauge[] gauges;
        private int linked = -1;

        public Dongle(Action<byte[]> send)
        {
            this.send = send;
            gauges = new[] { 0x58, 0x59 }.Select((last, i) => new Gauge(new byte[] { 0x02, 0x00, 0x38, (byte)last }, Notify)).ToArray();
        }

        private void Event(int code, byte status, params byte[] rest)
        {
            List<byte> e = new List<byte> { 0x04, 0xFF, (byte)(rest.Length + 3), (byte)code, (byte)(code >> 8), status };
            e.AddRange(rest);
            Thread.Sleep(60);
            lock (this) send(e.ToArray());
        }

        /// <summary>The linked gauge's answer, as notifications on handle 0x14 of at most 20 bytes each.</summary>
        private void Notify(byte[] answer)
        {
            for (int i = 0; i < answer.Length; i += 20)
            {
                byte[] part = answer.Skip(i).Take(20).ToArray();
                Event(0x051B, 0, new byte[] { 0, 0, (byte)(part.Length + 2), 0x14, 0 }.Concat(part).ToArray());
            }
        }

        public void Drop()
        {
            if (linked < 0) return;
            linked = -1;
            Event(0x0606, 0, 0, 0, 0x08);
        }

        public void Receive(byte[] data)
        {
            input.AddRange(data);
            while (input.Count > 0 && input[0] != 0x01) input.RemoveAt(0);
            while (input.Count >= 4 && input.Count >= 4 + input[3])
            {
                byte[] command = input.Take(4 + input[3]).ToArray();
                input.RemoveRange(0, command.Length);
                Answer(command[1] | command[2] << 8, command.Skip(4).ToArray());
                while (input.Count > 0 && input[0] != 0x01) input.RemoveAt(0);
            }
        }

        private void Answer(int opcode, byte[] args)
        {
            Event(0x067F, 0, (byte)opcode, (byte)(opcode >> 8), 0);
            switch (opcode)
            {
                case 0xFE00: // GAP_DeviceInit
                    Event(0x0600, 0, new byte[] { 0xDD, 0xCC, 0xBB, 0xAA, 0x00, 0x0C, 0x1B, 0, 4 });
                    break;
                case 0xFE04: // discovery: a scan response with each gauge's name, then done
                    for (int i = 0; i < Addresses.Length; i++)
                    {
                        byte[] name = ("Gauge-" + (i + 1)).Select(c => (byte)c).ToArray();
                        Event(0x060D, 0, new byte[] { 0x04, 0x00 }.Concat(Addresses[i]).Concat(new byte[] { 0xC5, (byte)(name.Length + 2), (byte)(name.Length + 1), 0x09 }).Concat(name).ToArray());
                    }
                    Event(0x0601, 0, (byte)Addresses.Length);
                    break;
                case 0xFE09: // connect to a known address
                    linked = args.Length < 9 ? -1 : Array.FindIndex(Addresses, a => a.SequenceEqual(args.Skip(3).Take(6)));
                    if (linked >= 0) Event(0x0605, 0, new byte[] { 0x00 }.Concat(Addresses[linked]).Concat(new byte[] { 0, 0, 0x50, 0, 0, 0, 0xD0, 0x07, 0 }).ToArray());
                    break;
                case 0xFE0A: // disconnect
                    if (linked >= 0) { linked = -1; Event(0x0606, 0, 0, 0, 0x16); }
                    break;
                case 0xFD92: // GATT write: to handle 0x12 it carries a gauge command
                    if (linked >= 0 && args.Length > 4 && (args[2] | args[3] << 8) == 0x12) gauges[linked].Receive(args.Skip(4).ToArray());
                    break;
            }
        }
    }

    /// <summary>The 156 meter: F2..F5 one group's packet, F6 all four, F7 live packets.</summary>
    class Meter156
    {
        private readonly Action<byte[]> send;
        public Meter156(Action<byte[]> send) { this.send = send; }

        public static byte[] Packet(int group)
        {
            List<float> values = Enumerable.Range(0, 2 + group).Select(i => 100.5f * group + 10 * i).ToList();
            List<byte> packet = new List<byte> { (byte)values.Count };
            foreach (float f in new[] { 1300.0f, 10.0f }.Concat(values)) packet.AddRange(BitConverter.GetBytes(f));
            return packet.ToArray();
        }

        public void Receive(byte[] data)
        {
            foreach (byte b in data)
            {
                if (b >= 0xF2 && b <= 0xF5) send(Packet(b - 0xF1));
                else if (b == 0xF6) send(Enumerable.Range(1, 4).SelectMany(Packet).ToArray());
                else if (b == 0xF7)
                    for (int i = 0; i < 5; i++) { Thread.Sleep(400); send(Packet(1 + i % 4)); }
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            Stream stdin = Console.OpenStandardInput(), stdout = Console.OpenStandardOutput();
            Action<byte[]> send = bytes => { lock (stdout) { stdout.Write(bytes, 0, bytes.Length); stdout.Flush(); } };
            Action<byte[]> receive;
            if (args[0] == "ble")
            {
                Dongle dongle = new Dongle(send);
                receive = dongle.Receive;
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(100);
                        if (args.Length > 1 && File.Exists(args[1])) { File.Delete(args[1]); dongle.Drop(); }
                    }
                }) { IsBackground = true }.Start();
            }
            else if (args[0] == "156") receive = new Meter156(send).Receive;
            else receive = new Gauge(new byte[] { 0x02, 0x00, 0x38, 0x58 }, send).Receive;
            byte[] buffer = new byte[4096];
            int n;
            while ((n = stdin.Read(buffer, 0, buffer.Length)) > 0)
            {
                byte[] data = new byte[n];
                Array.Copy(buffer, data, n);
                receive(data);
            }
        }
    }
}
