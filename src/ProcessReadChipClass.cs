/*
 * Runs esptool on a BackgroundWorker to dump the whole first 4 MB of flash, starting at address 0,
 * into deviceInfo.readout_path. Start triggers the worker. DoWork presets val_exit_code to -99 and
 * calls ProcessStep_ReadChip, which waits for the tool while event handlers stream its output to
 * the log text box, the log file and the console. From the output, the first "MAC: " line is saved
 * in deviceInfo, and the real exit code replaces -99 when the process exits. Abort tears down the
 * tool and its children; RunWorkerCompleted disposes the process afterward.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessReadChipClass
    {
        /// <summary>
        /// Supplies the port and output path, and receives mac, flag_mac_read and val_exit_code
        /// from the handlers running on other threads.
        /// </summary>
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;
        ProgramPathsClass programPaths;
        ControlsClass controls;
        private System.ComponentModel.BackgroundWorker backgroundWorker;

        /// <summary>
        /// Current or last esptool process. Abort reads it from another thread, and
        /// RunWorkerCompleted disposes it without clearing the field.
        /// </summary>
        private Process cmd;

        public ProcessReadChipClass(
            ControlsClass controlsClass, 
            ProgramPathsClass in_programPaths, 
            DeviceInfoClass in_deviceInfo, 
            TxtLoggerClass in_txtLogger)
        {
            this.programPaths = in_programPaths;
            this.controls = controlsClass;
            this.deviceInfo = in_deviceInfo;
            this.txtLogger = in_txtLogger;
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker.WorkerSupportsCancellation = true;
            // No progress events; tool output reaches the UI through UpdateTextBox in the data
            // handlers.
            this.backgroundWorker.WorkerReportsProgress = false;
            this.backgroundWorker.DoWork += BackgroundWorker_DoWork;
            this.backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// A call while the worker is busy only requests cancellation and returns; a new run starts
        /// only when the worker is idle.
        /// </summary>
        public void Start()
        {
            if (this.backgroundWorker.IsBusy)
            {
                this.backgroundWorker.CancelAsync();
                return;
            }
            this.backgroundWorker.RunWorkerAsync();
        }
        public bool IsBusy()
        {
            return this.backgroundWorker.IsBusy;
        }
        public void Abort()
        {
            // Skips when idle or before any run: an idle worker means the last process has already
            // exited, and cmd is null until the first run.
            if (this.backgroundWorker.IsBusy && this.cmd != null)
            {
                KillProcessAndChildrens(this.cmd.Id);
            }
        }

        /// <summary>
        /// Depth-first tree kill. The children are listed by WMI before their parent is killed. The
        /// parent is then killed unless it has already exited, and each listed child is handled the
        /// same way.
        /// </summary>
        private void KillProcessAndChildrens(int pid)
        {
            ManagementObjectSearcher processSearcher =
                new ManagementObjectSearcher(
                    "Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection processCollection = processSearcher.Get();

            // Kill Parents
            try
            {
                Process proc = Process.GetProcessById(pid);
                if (!proc.HasExited)
                {
                    proc.Kill();
                }
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }

            // Kill children
            if (processCollection != null)
            {
                foreach (ManagementObject mo in processCollection)
                {
                    // ProcessID comes back as a WMI property object, hence the conversion to int
                    // before the recursive call.
                    KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"]));
                }
                processCollection.Dispose();
            }
            processSearcher.Dispose();
        }

        /// <summary>
        /// e.Error holds whatever DoWork threw, for instance from cmd.Start when the tool is
        /// missing, in which case val_exit_code is left at -99.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Console.WriteLine("Process was cancelled");
            }
            else if (e.Error != null)
            {
                Console.WriteLine("There was an error running the process. The thread aborted");
            }
            else
            {
                Console.WriteLine("Process was completed");
            }
            // cmd can still be null if the first run failed before creating the process.
            cmd?.Dispose();
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cmd_Exited sets the tool's exit code; a tool that never starts leaves this failure.
            deviceInfo.val_exit_code = -99;
            // Run the step
            ProcessStep_ReadChip();
        }

        private void ProcessStep_ReadChip()
        {
            // ESP32 - Read full memory
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Read ESP32 Memory (full 4MB readout)");
            // prep the process
            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.esptool_exe_path;
            // read_flash takes an address, a length and a file. Address 0 and length 0x400000 =
            // 4,194,304 bytes cover 4 MB. With com "COM5" the line reads -p COM5 -b 921600
            // read_flash 0 0x400000 "path", and the quotes keep a path containing spaces intact.
            cmd.StartInfo.Arguments =
                "-p " + deviceInfo.com +
                " -b 921600 read_flash 0 0x400000" + " \"" + deviceInfo.readout_path + "\"";
            // Required to be false for the output and error streams to be redirected.
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            // hooks
            cmd.OutputDataReceived += Cmd_OutputDataReceived;
            cmd.ErrorDataReceived += Cmd_ErrorDataReceived;
            cmd.Exited += Cmd_Exited;
            // Without EnableRaisingEvents, Cmd_Exited never fires and val_exit_code stays -99. It
            // is set before Start so a fast exit is not missed.
            cmd.EnableRaisingEvents = true;
            // execute
            cmd.Start();
            // Must follow Start; the asynchronous reads need the running process's streams.
            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
            // Keeps the worker thread blocked until the dump finishes or Abort kills the tool, so
            // IsBusy reflects the tool's lifetime.
            cmd.WaitForExit();
        }

        /// <summary>
        /// Fires per stdout line on a pool thread; a null line marks end of stream and is ignored.
        /// The second try keeps a MAC parse failure from hiding the logging, and the reverse.
        /// </summary>
        private void Cmd_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            String line = e.Data;
            if (line == null)
            {
                return;
            }
            try
            {
                controls.UpdateTextBox(controls.textBox_Log, line + Environment.NewLine);
                txtLogger.AddLog(line + Environment.NewLine);
                Console.WriteLine(line);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            try
            {
                if (deviceInfo.flag_mac_read == false)
                {
                    if (line.Contains("MAC: "))
                    {
                        // "MAC: 24:0A:C4:12:34:56" is stored as "24-0a-c4-12-34-56". The flag
                        // makes only the first match count while it stays true.
                        deviceInfo.mac = line.Replace("MAC: ", "").Replace(":", "-").Trim().ToLower();
                        deviceInfo.flag_mac_read = true;
                        Console.WriteLine("Read MAC: " + deviceInfo.mac);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Same logging as stdout, but stderr lines are never searched for a MAC.
        /// </summary>
        private void Cmd_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            String line = e.Data;
            if (line == null)
            {
                return;
            }
            try
            {
                controls.UpdateTextBox(controls.textBox_Log, line + Environment.NewLine);
                txtLogger.AddLog(line + Environment.NewLine);
                Console.WriteLine(line);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// A failure reading ExitCode is printed and ends the handler early, leaving -99 in place
        /// and nothing logged.
        /// </summary>
        private void Cmd_Exited(object sender, EventArgs e)
        {
            Process proc = sender as Process;
            try
            {
                deviceInfo.val_exit_code = proc.ExitCode;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return;
            }
            try
            {
                // extract
                string exitCode = "Exit code: " + deviceInfo.val_exit_code + Environment.NewLine;
                // The string already carries one newline, and a second is added, giving a blank
                // line after the exit code in the text box and file.
                controls.UpdateTextBox(controls.textBox_Log, exitCode + Environment.NewLine);
                txtLogger.AddLog(exitCode + Environment.NewLine);
                Console.WriteLine(exitCode);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
