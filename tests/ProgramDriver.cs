using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        public const int FlashSize = 0x400000;
        /// <summary>The working folder, where the file dialogs propose their files.</summary>
        public static readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "iot-module-programmer-tests");

        public readonly Form1 Form;
        public readonly ControlsClass Controls;
        public readonly ProgramPathsClass Paths;

        public ProgramDriver()
        {
            Directory.CreateDirectory(WorkFolder);
            Environment.CurrentDirectory = WorkFolder;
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

        /// <summary>
        /// Sets the controls and clicks START; returns the log once the button reads START again.
        /// A null port leaves no port selected.
        /// </summary>
        public string Run(string operation, string port, string board = "AT", string app = "", string cert = "", string offset = null, string mac = "")
        {
            Start(operation, port, board, app, cert, offset, mac);
            Pump(() => Controls.button_Start.Text == "START");
            return Controls.textBox_Log.Text;
        }

        public void Start(string operation, string port, string board = "AT", string app = "", string cert = "", string offset = null, string mac = "")
        {
            if (port != null) Controls.comboBox_COM.Items.Add(port);
            Controls.comboBox_COM.SelectedItem = port;
            Controls.comboBox_Operation.SelectedItem = operation;
            Controls.comboBox_Board.SelectedItem = board;
            if (offset != null) Controls.textBox_BinOffset.Text = offset;
            Controls.textBox_AppBinFileName.Text = app;
            Controls.textBox_CertBinFileName.Text = cert;
            Controls.textBox_MAC.Text = mac;
            Controls.button_Start.PerformClick();
        }

        public static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 120, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Answers the next file dialog the program opens with its own OK or Cancel button; OK takes
        /// the file name that the program proposes, in the working folder.
        /// </summary>
        public void AnswerFileDialog(bool ok)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form dialog in Application.OpenForms)
                {
                    if (dialog == Form || !dialog.Visible) continue;
                    timer.Stop();
                    (ok ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>The flash file that the esptool stand-in keeps for a port.</summary>
        public string FlashPath(string port)
        {
            return Path.Combine(Paths.exe_path, "cert_material", "module_" + port + ".flash");
        }

        public string Mac(string port)
        {
            return File.ReadAllText(Path.ChangeExtension(FlashPath(port), ".mac")).Trim().Replace(":", "-");
        }

        /// <summary>Gives the port's module a flash that holds the given bytes, or random ones.</summary>
        public byte[] Module(string port, byte? fill = null)
        {
            byte[] flash = fill.HasValue ? Enumerable.Repeat(fill.Value, FlashSize).ToArray() : RandomBytes(FlashSize);
            File.WriteAllBytes(FlashPath(port), flash);
            return flash;
        }

        public byte[] Flash(string port)
        {
            return File.ReadAllBytes(FlashPath(port));
        }

        public static byte[] RandomBytes(int size)
        {
            byte[] bytes = new byte[size];
            new Random().NextBytes(bytes);
            return bytes;
        }

        /// <summary>Writes a file of random bytes in the working folder and returns its path.</summary>
        public static string Binary(string name, int size)
        {
            string path = Path.Combine(WorkFolder, name);
            File.WriteAllBytes(path, RandomBytes(size));
            return path;
        }

        public static byte[] Slice(byte[] bytes, int offset, int length)
        {
            return bytes.Skip(offset).Take(length).ToArray();
        }

        public string[] Logs()
        {
            return Directory.GetFiles(Paths.exe_path, "log_*.txt");
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
