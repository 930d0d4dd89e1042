using System;
using System.Windows.Forms;

namespace DF_5000Meter
{
    static class Program
    {
        /// <summary>
        /// The program's start: the main window, which makes the link to the gauge.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
