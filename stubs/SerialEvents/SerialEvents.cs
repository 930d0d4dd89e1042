// STAND-IN for the serial event thread of .NET on Windows: Mono never raises
// SerialPort.DataReceived on Linux. This watches the open SerialPorts found in the fields of
// given roots (and of the project's objects they hold) and, when bytes wait, raises DataReceived
// through SerialPort's internal OnDataReceived, one port at a time on one thread.
// As a launcher, `mono SerialEvents.exe Program.exe [args]` runs the program's Main with the
// watcher on, its roots being Application.OpenForms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SerialEventsStandIn
{
    public static class SerialEvents
    {
        private static readonly MethodInfo OnDataReceived = typeof(SerialPort).GetMethod("OnDataReceived",
            BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        private static readonly object Chars = typeof(SerialDataReceivedEventArgs).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
            .Invoke(new object[] { SerialData.Chars });

        /// <summary>Watches, until the process ends, the ports reachable from what roots gives.</summary>
        public static void Watch(Func<IEnumerable> roots)
        {
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(5);
                    List<SerialPort> ports = new List<SerialPort>();
                    try
                    {
                        HashSet<object> seen = new HashSet<object>();
                        foreach (object root in roots().Cast<object>().ToArray()) Collect(root, 0, seen, ports);
                    }
                    catch (Exception) { continue; }
                    foreach (SerialPort port in ports)
                    {
                        try
                        {
                            if (!port.IsOpen || port.BytesToRead == 0) continue;
                        }
                        catch (Exception) { continue; } // the device is gone
                        try { OnDataReceived.Invoke(port, new[] { Chars }); }
                        catch (TargetInvocationException e) { Console.Error.WriteLine("SerialEvents: " + e.InnerException); }
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Collect(object obj, int depth, HashSet<object> seen, List<SerialPort> ports)
        {
            if (obj == null || depth > 4 || !seen.Add(obj)) return;
            SerialPort port = obj as SerialPort;
            if (port != null) { ports.Add(port); return; }
            for (Type type = obj.GetType(); type != null && !IsFramework(type); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.FieldType.IsValueType && (field.FieldType == typeof(SerialPort) || !IsFramework(field.FieldType)))
                        Collect(field.GetValue(obj), depth + 1, seen, ports);
        }

        private static bool IsFramework(Type type)
        {
            string name = type.Assembly.GetName().Name;
            return name == "mscorlib" || name.StartsWith("System") || name.StartsWith("Microsoft");
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // The program runs in a domain of its own, with its folder and its .config (binding
            // redirects), and the watcher is started inside that domain.
            string program = Path.GetFullPath(args[0]);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.GetDirectoryName(program);
            setup.ConfigurationFile = program + ".config";
            AppDomain domain = AppDomain.CreateDomain("program", null, setup);
            ((Starter)domain.CreateInstanceFromAndUnwrap(typeof(Starter).Assembly.Location, typeof(Starter).FullName)).Start();
            return domain.ExecuteAssembly(program, args.Skip(1).ToArray());
        }
    }

    public class Starter : MarshalByRefObject
    {
        public void Start() { SerialEvents.Watch(() => Application.OpenForms); }
    }
}
