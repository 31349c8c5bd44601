/*
 * Runs esptool's read_mac command on a BackgroundWorker and captures the reported MAC address into
 * deviceInfo. Start runs the worker, whose DoWork calls ProcessStep_ReadMAC. That method starts
 * the tool and blocks until it exits, while stdout and stderr lines go to the log text box, the
 * log file and the console. The stdout handler turns the first "MAC: " line into a dash-separated
 * lowercase address and sets flag_mac_read, and the exit handler records the exit code. Abort
 * kills the tool's process tree, and RunWorkerCompleted disposes the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessReadMacClass
    {
        /// <summary>
        /// Reads com from it and writes mac, flag_mac_read and val_exit_code to it from handler
        /// threads.
        /// </summary>
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;
        ProgramPathsClass programPaths;
        ControlsClass controls;
        private System.ComponentModel.BackgroundWorker backgroundWorker;

        /// <summary>
        /// Process of the current or last run, used by Abort and disposed, not cleared, when the
        /// worker completes.
        /// </summary>
        private Process cmd;

        public ProcessReadMacClass(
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
            this.backgroundWorker.WorkerReportsProgress = false;
            this.backgroundWorker.DoWork += BackgroundWorker_DoWork;
            this.backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// When the worker is busy, this call only requests cancellation and returns without
        /// starting a new run.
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
            // Only a running worker with a created process is killed; otherwise there is nothing
            // alive to stop.
            if (this.backgroundWorker.IsBusy && this.cmd != null)
            {
                KillProcessAndChildrens(this.cmd.Id);
            }
        }

        /// <summary>
        /// Collects pid's children through WMI first, kills pid if it is still running, then
        /// recurses into each child so the whole tree below pid is ended.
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
                    KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"]));
                }
                processCollection.Dispose();
            }
            processSearcher.Dispose();
        }

        /// <summary>
        /// e.Error is set if DoWork threw, for example from cmd.Start when the tool path is wrong.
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
            // Guards the case where the first run threw before cmd was assigned.
            cmd?.Dispose();
        }

        /// <summary>
        /// Unlike the flash readers, nothing presets val_exit_code here, so if the tool never
        /// starts or its exit code cannot be read, the field keeps its value from an earlier run.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Run all the steps
            ProcessStep_ReadMAC();
        }

        private void ProcessStep_ReadMAC()
        {
            // ESP32 - Read MAC address
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Read device MAC address");
            // prep the process
            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.esptool_exe_path;
            // Example: com "COM3" gives " -p COM3 read_mac". The leading space is harmless, and
            // with no -b option esptool uses its default baud rate.
            cmd.StartInfo.Arguments =
                " -p " + deviceInfo.com +
                " read_mac";
            // Must be false so that both output streams can be redirected.
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            // hooks
            cmd.OutputDataReceived += Cmd_OutputDataReceived;
            cmd.ErrorDataReceived += Cmd_ErrorDataReceived;
            cmd.Exited += Cmd_Exited;
            // Handlers and EnableRaisingEvents are wired before Start so no line or exit event is
            // lost.
            cmd.EnableRaisingEvents = true;
            // execute
            cmd.Start();
            // Line-by-line reading can start only after the process has been started.
            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
            // Holds the worker thread until the tool ends or Abort kills it.
            cmd.WaitForExit();
        }

        /// <summary>
        /// Invoked per stdout line on a pool thread, and with null once the stream closes. The
        /// separate try blocks let the MAC parse run even if logging throws.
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
                        // The prefix is removed, colons become dashes, and the result is trimmed
                        // and lowercased. "MAC: 24:0A:C4:12:34:56" gives "24-0a-c4-12-34-56", and
                        // later matches are skipped while flag_mac_read stays true.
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
        /// Copies stderr lines to the same sinks; they are not parsed for a MAC.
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

        private void Cmd_Exited(object sender, EventArgs e)
        {
            Process proc = sender as Process;
            try
            {
                // If proc is null or ExitCode throws, the catch prints the error and returns, so
                // nothing is logged and val_exit_code is unchanged.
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
                string exitCode = "Exit code: " + deviceInfo.val_exit_code + Environment.NewLine ;
                // With the newline already in exitCode, this adds a second one, so the code is
                // followed by a blank line.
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
