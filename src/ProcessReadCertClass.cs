/*
 * Runs esptool as a child process on a BackgroundWorker to copy a flash region, described by
 * deviceInfo, into the file at deviceInfo.readout_path. Start launches the worker. Its DoWork
 * seeds val_exit_code and then blocks in ProcessStep_ReadCert until the tool exits. Meanwhile the
 * stdout, stderr and exit handlers copy every line to the log text box, the TxtLoggerClass file
 * and the console. The stdout handler also stores the first "MAC: " line in deviceInfo, and
 * Cmd_Exited stores the real exit code there. Abort kills the tool's process tree from another
 * thread, which ends the wait; RunWorkerCompleted then disposes the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessReadCertClass
    {
        /// <summary>
        /// Passed in, not owned. This class reads com, cert_offset, nvs_bin_size and readout_path
        /// from it, and writes mac, flag_mac_read and val_exit_code back from the process handlers.
        /// </summary>
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;
        ProgramPathsClass programPaths;
        ControlsClass controls;
        private System.ComponentModel.BackgroundWorker backgroundWorker;

        /// <summary>
        /// The esptool process of the current or last run. It is written on the worker thread, read
        /// by Abort on the caller's thread, and disposed in RunWorkerCompleted, so after a run it
        /// still refers to a disposed object.
        /// </summary>
        private Process cmd;

        public ProcessReadCertClass(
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
            // Progress is not reported through the worker; each tool line goes straight to the
            // text box and logger from the process event handlers instead.
            this.backgroundWorker.WorkerReportsProgress = false;
            this.backgroundWorker.DoWork += BackgroundWorker_DoWork;
            this.backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Start acts as a toggle: while a run is active it only requests cancellation and returns,
        /// so a second call never starts a parallel esptool run.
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
            // Both checks are needed: cmd is null before the first run, and when the worker is
            // idle any earlier process has already exited and been disposed.
            if (this.backgroundWorker.IsBusy && this.cmd != null)
            {
                KillProcessAndChildrens(this.cmd.Id);
            }
        }

        /// <summary>
        /// Kills pid and then, recursively, every process whose parent id was pid, so helpers
        /// spawned by the tool are not left running. The WMI query for the children is issued
        /// before the parent is killed, and its result is walked afterward.
        /// </summary>
        private void KillProcessAndChildrens (int pid)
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
                    // Each child's Win32_Process ProcessID goes through this same routine, so
                    // grandchildren are found by their own query one level down.
                    KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"]));
                }
                processCollection.Dispose();
            }
            processSearcher.Dispose();
        }

        /// <summary>
        /// Runs after DoWork returns or throws. When RunWorkerAsync was called on a thread with a
        /// synchronization context, such as the UI thread, this handler is raised back on that
        /// thread. e.Error is set if DoWork threw, for example when cmd.Start cannot find the tool,
        /// and then val_exit_code keeps its -99.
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
            // Null-conditional because a first run can throw before cmd is ever assigned.
            cmd?.Dispose();
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cmd_Exited sets the tool's exit code; a tool that never starts leaves this failure.
            deviceInfo.val_exit_code = -99;
            // Run all the steps
            ProcessStep_ReadCert();
        }

        private void ProcessStep_ReadCert()
        {
            // ESP32 - Read Cert
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Read ESP32 Certificate");
            // prep the process
            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.esptool_exe_path;
            // Example: com "COM3", cert_offset "0x9000", nvs_bin_size "0x6000" and readout_path
            // C:\out dir\cert.bin give: -p COM3 -b 921600 read_flash 0x9000 0x6000 "C:\out
            // dir\cert.bin". The quotes keep a path with spaces as one argument.
            cmd.StartInfo.Arguments =
                "-p " + deviceInfo.com +
                " -b 921600" +
                " read_flash " + deviceInfo.cert_offset + " " + deviceInfo.nvs_bin_size + " " + "\"" + deviceInfo.readout_path + "\"";
            // Must be false, or the stream redirection below is not allowed.
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            // hooks
            cmd.OutputDataReceived += Cmd_OutputDataReceived;
            cmd.ErrorDataReceived += Cmd_ErrorDataReceived;
            cmd.Exited += Cmd_Exited;
            // Handlers and EnableRaisingEvents are set before Start so that no early output line
            // and no Exited event is missed.
            cmd.EnableRaisingEvents = true;
            // execute
            cmd.Start();
            // The asynchronous line reads can only begin after Start, once the process streams
            // exist.
            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
            // Blocks the worker thread until the tool exits, so the worker stays busy exactly as
            // long as esptool runs. The line handlers fire on other threads meanwhile.
            cmd.WaitForExit();
        }

        /// <summary>
        /// Called on a pool thread for each stdout line. e.Data is null once the stream closes, and
        /// the early return skips that call. Logging and MAC parsing sit in separate try blocks, so
        /// a failure in one still lets the other run.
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
            catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
            try
            {
                if ( deviceInfo.flag_mac_read == false )
                {
                    if (line.Contains("MAC: "))
                    {
                        // Example: "MAC: 24:0A:C4:12:34:56" becomes "24-0a-c4-12-34-56". Only the
                        // first matching line is stored, because flag_mac_read then stays true and
                        // later matches are skipped.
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
        /// Mirrors the stdout handler without MAC parsing, so stderr lines reach the same three
        /// sinks.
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
        /// Raised after exit because EnableRaisingEvents is true. If reading ExitCode throws, the
        /// exception is printed and the method returns without logging, so val_exit_code keeps -99.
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
                string exitCode = "Exit code: " + deviceInfo.val_exit_code + Environment.NewLine ;
                // exitCode already ends in a newline and another is appended here, so the text box
                // and file get the code followed by a blank line.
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
