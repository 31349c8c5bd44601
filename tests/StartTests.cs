/*
 * Checks the main window right after it loads, and checks that refilling the serial port list
 * keeps the port the user chose.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IOTModuleProgrammer_dotNETFramework.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadSetsUpTheWindow()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string bits = Environment.Is64BitOperatingSystem ? "64" : "32";
                // The title ends with the operating system's bitness, so the expected text is
                // built the same way.
                Assert.Equal("ESP32 IOT Module Programmer 2.3 - " + bits + " bit", program.Form.Text);
                ControlsClass c = program.Controls;
                Control[] rows = { c.tableLayout_OpSelect, c.tableLayout_Settings, c.tableLayout_LoadApp, c.tableLayout_LoadCert, c.textBox_Log, c.tableLayout_BottomTools };
                foreach (Control row in rows)
                {
                    // Each row must sit directly on the form rather than inside another container.
                    Assert.Same(program.Form, row.Parent);
                }
                Assert.Equal(12, c.comboBox_Operation.Items.Count);
                Assert.Equal(new object[] { "AT", "EPP", "Voice", "Robot" }, new System.Collections.ArrayList(c.comboBox_Board.Items).ToArray());
                Assert.Equal("AT", c.comboBox_Board.SelectedItem);
                Assert.Equal("0x1000", c.textBox_BinOffset.Text);
                // The serial number starts with eight zeros and the current two-digit year, and
                // ends with 0001.
                Assert.StartsWith("00000000" + DateTime.Now.ToString("yy"), c.textBox_SN.Text);
                Assert.EndsWith("0001", c.textBox_SN.Text);
                Assert.NotNull(program.Form.Icon);
            }
        }

        [Fact]
        public void OpeningThePortListAgainKeepsTheChosenPort()
        {
            // Two more ports for the machine to list, as plugged-in USB adapters are.
            string[] ports = { "/dev/ttyUSBiot1", "/dev/ttyUSBiot2" };
            foreach (string port in ports) File.WriteAllText(port, "");
            try
            {
                using (ProgramDriver program = new ProgramDriver())
                {
                    ComboBox list = program.Controls.comboBox_COM;
                    // OnDropDown is protected on ComboBox, so reflection calls it to act as the
                    // user opening the list, which is when the program refills it.
                    MethodInfo openList = typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.Instance | BindingFlags.NonPublic);
                    openList.Invoke(list, new object[] { EventArgs.Empty });
                    list.SelectedIndex = list.Items.Count - 1;
                    object chosen = list.SelectedItem;
                    openList.Invoke(list, new object[] { EventArgs.Empty });
                    // Opening the list a second time refills it again; the item chosen before must
                    // still be selected afterwards.
                    Assert.Equal(chosen, list.SelectedItem);
                }
            }
            finally
            {
                // The extra port files are removed even when an assertion fails, so they do not
                // show up in other tests' port lists.
                foreach (string port in ports) File.Delete(port);
            }
        }
    }
}
