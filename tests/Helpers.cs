using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using df5000Analyze;
using Xunit;

// The device stand-ins and the links' registry are shared by the whole machine: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A handler target that needs a thread switch, as the window does: the links hand events only
    /// to such targets. BeginInvoke runs the call at once on the caller's thread.
    /// </summary>
    class Sink : ISynchronizeInvoke
    {
        public readonly List<MeterReading> Readings = new List<MeterReading>();
        public readonly List<string> Infos = new List<string>();
        public readonly List<string> Found = new List<string>();
        public readonly List<string> Events = new List<string>();

        public bool InvokeRequired { get { return true; } }
        public IAsyncResult BeginInvoke(Delegate method, object[] args) { lock (this) method.DynamicInvoke(args); return null; }
        public object EndInvoke(IAsyncResult result) { return null; }
        public object Invoke(Delegate method, object[] args) { lock (this) return method.DynamicInvoke(args); }

        public void OnData(object sender, int datamode, string info)
        {
            if (sender is List<MeterReading>) Readings.AddRange(((List<MeterReading>)sender).FindAll(r => r != null));
            Infos.Add(info);
        }

        public void OnDiscovery(object sender, string devname, string address) { Found.Add(devname + " " + address); }

        public void OnEvent(object sender, ZenneZa.BlueCmdCode bleEvent, byte status) { Events.Add(bleEvent.ToString()); }

        public bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                lock (this) if (condition()) return true;
                Thread.Sleep(50);
            }
            lock (this) return condition();
        }
    }

    /// <summary>Plugs the device stand-ins of stubs/ in and out (stubs/device.sh).</summary>
    static class Device
    {
        private static readonly string Stubs = Environment.GetEnvironmentVariable("DF5000_STUBS")
            ?? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs"));

        public static void Run(string args)
        {
            Process process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Stubs, "device.sh") + " " + args) { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
