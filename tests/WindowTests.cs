/*
 * Opens the main window and checks its controls by their text. All walks the whole control tree,
 * including controls nested in containers. The second test sets up devices on two ports and
 * expects the re-acquire button to pick the BLE one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DF_5000Meter;
using Xunit;

namespace Tests
{
    public class WindowTests
    {
        private static IEnumerable<Control> All(Control parent)
        {
            // Each control comes before its children, and the recursion reaches every level of
            // nesting.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        [Fact]
        public void TheWindowOpensWithItsIconTextsAndLink()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Pumping the message queue lets the handlers run that fill the labels once the
                // form is shown.
                Application.DoEvents();
                Assert.Equal(32, form.Icon.Width);
                List<string> texts = All(form).Select(c => c.Text).ToList();
                Assert.Contains("Serial: " + WinFormStrings.Lable36_Serial, texts);
                Assert.Contains("Connect", texts);
                Assert.Contains(WinFormStrings.Readinfo, texts);
                form.Close();
            }
        }

        [Fact]
        public void AcquireAgainPrefersBleOverSilabserAsTheStartDoes()
        {
            // Both a "156" device and a "ble" device are present, so the choice between them is
            // what this test decides.
            Device.Run("plug 156 1");
            Device.Run("plug ble 2");
            try
            {
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    Application.DoEvents();
                    ((Button)All(form).First(c => c.Text == WinFormStrings.Again)).PerformClick();
                    Assert.Contains("Ble: " + WinFormStrings.Lable36_BLE, All(form).Select(c => c.Text));
                    form.Close();
                }
            }
            finally
            {
                // Unplugging sits in finally so that no device is left behind for later tests,
                // even when an assertion fails.
                Device.Run("unplug 1");
                Device.Run("unplug 2");
            }
        }
    }
}
