using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IOTModuleProgrammer_dotNETFramework.Tests
{
    /// <summary>
    /// Opens the program's window as Program.Main does and drives it the way an operator does:
    /// set the controls, click START, and pump messages until START comes back.
    /// </summary>
    internal sealed class ProgramDriver : IDisposable
    {
        public readonly Form1 Form;
        public readonly ControlsClass Controls;
        public readonly ProgramPathsClass Paths;

        public ProgramDriver()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new Form1();
            Form.Show();
            Application.DoEvents();
            Controls = (ControlsClass)Field(Form, "controlsClass");
            Paths = (ProgramPathsClass)Field(Form, "programPaths");
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public DeviceInfoClass DeviceInfo
        {
            get { return (DeviceInfoClass)Field(Field(Form, "parallelProcessClass"), "deviceInfo"); }
        }

        /// <summary>Sets the controls and clicks START; returns once the button reads START again.</summary>
        public string Run(string operation, string port, string board = "AT", string app = "", string cert = "", string offset = null, string mac = "")
        {
            Controls.comboBox_COM.Items.Add(port);
            Controls.comboBox_COM.SelectedItem = port;
            Controls.comboBox_Operation.SelectedItem = operation;
            Controls.comboBox_Board.SelectedItem = board;
            if (offset != null) Controls.textBox_BinOffset.Text = offset;
            Controls.textBox_AppBinFileName.Text = app;
            Controls.textBox_CertBinFileName.Text = cert;
            Controls.textBox_MAC.Text = mac;
            Controls.button_Start.PerformClick();
            Pump(() => Controls.button_Start.Text == "START");
            return Controls.textBox_Log.Text;
        }

        public static void Pump(Func<bool> done, int seconds = 120)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
        }

        /// <summary>The flash file that the esptool stand-in keeps for a port.</summary>
        public string FlashPath(string port)
        {
            return Path.Combine(Paths.exe_path, "cert_material", "module_" + port + ".flash");
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
