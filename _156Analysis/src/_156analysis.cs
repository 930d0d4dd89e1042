/*
 * Accumulates incoming bytes, cuts them into count-prefixed packets, parses each into a DataPacket
 * and raises Send_156data for each accepted one; it also maps Command values to one-byte command
 * arrays. passData appends to a shared buffer, and a timer clears that buffer when no packet has
 * been cut for more than 1500 ms, so partial data left over does not linger.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace _156Analysis
{
    public class _156analysis
    {
        public delegate void Send156Datadelegate(DataPacket _156data);

        public event Send156Datadelegate Send_156data;
        private Command SendCommand;
        private List<byte> buffer;
        private DataPacket _156data;
        private System.Timers.Timer timer;
        private DateTime lasttime;
        private DateTime aftertime;

        /// <summary>
        /// The timer starts at once and fires every 200 ms for the object's lifetime.
        /// </summary>
        public _156analysis()
        {
            buffer = new List<byte>();
            timer = new System.Timers.Timer();
            timer.Interval = 200; //修改此处值
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Start();
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            aftertime = DateTime.Now;
            TimeSpan t = aftertime.Subtract(lasttime);
            // lasttime is set only when a packet is cut, so before the first one it holds its
            // default value and each tick clears the buffer.
            if (t > TimeSpan.FromMilliseconds(1500))
            {
                buffer.Clear();
            }
        }

        /// <summary>
        /// 接收每次传进来的byte数据并进行数据缓存，解析后将Data分开
        /// </summary>
        /// <param name="data"></param>
        public void passData(byte[] data)
        {
            buffer.AddRange(data);
            for (int i = 0; i < buffer.Count; i++)
            {
                Console.Write(buffer[i].ToString("X2") + " ");
            }
            Console.WriteLine();
            // The header test needs the count byte plus four fixed bytes; with fewer, the data
            // waits for the next call.
            if (buffer.Count >= 5)
            {
                if (buffer[1] == 0x00 && buffer[2] == 0x80 && buffer[3] == 0xA2 && buffer[4] == 0x44)
                {
                    int n = buffer[0];
                    // Packets are cut while the buffer holds a whole one; after the first, only
                    // the count byte of each following packet is read, not the four fixed bytes.
                    while (buffer.Count >= ((n + 2) * 4 + 1))
                    {
                        lasttime = DateTime.Now;
                        byte[] useData = new byte[(n + 2) * 4 + 1];
                        buffer.CopyTo(0, useData, 0, useData.Length);
                        buffer.RemoveRange(0, useData.Length);
                        // Packets with a count of 81 or more are removed from the buffer but not
                        // raised.
                        if (useData[0] < 81)
                        {
                            //实例化一个通道的数据包然后执行触发事件通知接收端处理
                            _156data = new DataPacket(useData);
                            //执行事件
                            if (Send_156data != null)
                            {
                                Send_156data(_156data);
                            }
                        }
                        // The next packet in the buffer is cut by its own count byte.
                        if (buffer.Count > 0) n = buffer[0];
                    }
                }
                else
                {
                    buffer.Clear();//如果开头不满足则进发送端把buffer中的清空
                }
            }
        }

        public byte[] getCommandToByte(Command command)
        {
            SendCommand = command;
            return CommandByte.GetCommand(command);
        }
    }

    class CommandByte
    {
        /// <summary>
        /// Shared static field; the default branch leaves it unchanged, so a value outside the
        /// listed cases returns the previous array, or null if none was built yet.
        /// </summary>
        static byte[] commandbyte;
        public static byte[] GetCommand(Command command)
        {
            switch (command)
            {
                case Command.Group1:
                    commandbyte = new byte[] { 0xF2 };
                    break;
                case Command.Group2:
                    commandbyte = new byte[] { 0xF3 };
                    break;
                case Command.Group3:
                    commandbyte = new byte[] { 0xF4 };
                    break;
                case Command.Group4:
                    commandbyte = new byte[] { 0xF5 };
                    break;
                case Command.AllGroup:
                    commandbyte = new byte[] { 0xF6 };
                    break;
                case Command.RealtimeGroup:
                    commandbyte = new byte[] { 0xF7 };
                    break;
                default:
                    break;
            }
            return commandbyte;
        }
    }

    public enum Command
    {
        Group1,
        Group2,
        Group3,
        Group4,
        AllGroup,
        RealtimeGroup,
    }

}
