/*
 * Flashes the application binary at deviceInfo.app_bin_path to address deviceInfo.bin_offset over
 * serial port deviceInfo.com by running esptool on a BackgroundWorker thread. Each output line is
 * shown on the form, logged and printed. The first line carrying a MAC sets deviceInfo.mac unless
 * flag_mac_read is already true, and ProcessGenCertClass names its files after that value.
 * esptool's exit code reaches deviceInfo.val_exit_code through Cmd_Exited, and Abort can kill the
 * running esptool with its child processes.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Management;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessProgAppClass
    {
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;
        ProgramPathsClass programPaths;
        ControlsClass controls;
        BackgroundWorker backgroundWorker;
        /// <summary>
        /// Null until DoWork creates the esptool process; Abort checks for that.
        /// </summary>
        Process cmd;

        public ProcessProgAppClass(ControlsClass controlsClass, ProgramPathsClass in_programPaths, DeviceInfoClass in_deviceInfo, TxtLoggerClass in_txtLogger)
        {
            programPaths = in_programPaths;
            controls = controlsClass;
            deviceInfo = in_deviceInfo;
            txtLogger = in_txtLogger;

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = false;
            backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// When idle, runs DoWork on a thread-pool thread; during a run it only requests
        /// cancellation and starts nothing.
        /// </summary>
        public void Start()
        {
            if (backgroundWorker.IsBusy)
            {
                backgroundWorker.CancelAsync();
            }
            else
            {
                backgroundWorker.RunWorkerAsync();
            }
        }

        public bool IsBusy()
        {
            return backgroundWorker.IsBusy;
        }

        /// <summary>
        /// Killing esptool and its children makes WaitForExit in ProcessStep_ProgramFlash return,
        /// ending DoWork.
        /// </summary>
        public void Abort()
        {
            if (backgroundWorker.IsBusy && cmd != null)
            {
                KillProcessAndChildrens(cmd.Id);
            }
        }
        /// <summary>
        /// Each call lists pid's children through WMI before killing pid, then recurses into them,
        /// so a chain 10, 20, 30 is killed in that order.
        /// </summary>
        private void KillProcessAndChildrens(int pid)
        {
            ManagementObjectSearcher processSearcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection processCollection = processSearcher.Get();

            // Kill the parent first, its children were already collected.
            try
            {
                Process proc = Process.GetProcessById(pid);
                if (!proc.HasExited) proc.Kill();
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }

            if (processCollection != null)
            {
                foreach (ManagementObject mo in processCollection)
                {
                    KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"]));  //kill child processes(also kills childrens of childrens etc.)
                }
                processCollection.Dispose();
            }
            processSearcher.Dispose();
        }

        /// <summary>
        /// Removes quote characters and trailing backslashes so a value cannot break out of the
        /// quotes around it; e.g. a path ending in a backslash loses that backslash, and null
        /// becomes empty.
        /// </summary>
        private static string SafeArg(object value)
        {
            return value == null ? "" : value.ToString().Replace("\"", "").TrimEnd('\\');
        }

        /// <summary>
        /// Console report only; a missing esptool or any other exception in DoWork shows up as
        /// e.Error.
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
            cmd?.Dispose();
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cmd_Exited sets the tool's exit code; a tool that never starts leaves this failure.
            deviceInfo.val_exit_code = -99;
            //Program application
            ProcessStep_ProgramFlash();
        }

        private void ProcessStep_ProgramFlash()
        {
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Program ESP32 Flash");

            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.esptool_exe_path;            
            // -b 921600 sets the serial speed, and write_flash takes the address followed by the
            // file; each value is quoted and passed through SafeArg.
            cmd.StartInfo.Arguments = " -p \"" + SafeArg(deviceInfo.com) + "\" -b 921600 write_flash \"" + SafeArg(deviceInfo.bin_offset) + "\" " + "\"" + SafeArg(deviceInfo.app_bin_path) + "\"";
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;

            // Set our event handlers to asynchronously read the output.
            cmd.OutputDataReceived += new DataReceivedEventHandler(Cmd_OutputDataReceived);
            cmd.ErrorDataReceived += new DataReceivedEventHandler(Cmd_ErrorDataReceived);
            cmd.Exited += new System.EventHandler(Cmd_Exited);
            cmd.EnableRaisingEvents = true;
            cmd.Start();

            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
           
            // Blocks the worker until esptool exits and its redirected output has been handled, so
            // any MAC line has been processed before DoWork returns.
            cmd.WaitForExit();
            
        }      

        //UI
        private void Cmd_OutputDataReceived(Object sender, DataReceivedEventArgs e)
        {
            var outputLine = e.Data;
            if (outputLine == null)
            {
                return;
            }
            try
            {
                controls.UpdateTextBox(controls.textBox_Log, outputLine + Environment.NewLine);
                txtLogger.AddLog(outputLine + Environment.NewLine);
                Console.WriteLine(outputLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            // A separate try lets the MAC check run even when writing to the form or log fails.
            try
            {
                //Read MAC from esptool output
                if (!deviceInfo.flag_mac_read)
                {
                    if (outputLine.Contains("MAC: "))
                    {
                        // Example: MAC: AA:BB:CC:DD:EE:FF becomes aa-bb-cc-dd-ee-ff, the form
                        // ProcessGenCertClass uses in its file names; the flag keeps later
                        // matching lines from replacing it.
                        deviceInfo.mac = outputLine.Replace("MAC: ", "").Replace(":", "-").Trim().ToLower();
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
        private void Cmd_ErrorDataReceived(Object sender, DataReceivedEventArgs e)
        {
            // Standard error goes to the same three places as standard output but is not searched
            // for the MAC.
            var error = e.Data;
            if (error == null)
            {
                return;
            }
            try
            {
                controls.UpdateTextBox(controls.textBox_Log, error + Environment.NewLine);
                txtLogger.AddLog(error + Environment.NewLine);
                Console.WriteLine(error);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// Writes esptool's exit code over the -99 set in DoWork; if ExitCode cannot be read, -99
        /// stays and nothing is logged.
        /// </summary>
        private void Cmd_Exited(object sender, System.EventArgs e)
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
                string tmp = "Exit code: " + deviceInfo.val_exit_code.ToString() + Environment.NewLine;
                controls.UpdateTextBox(controls.textBox_Log, tmp + Environment.NewLine);
                txtLogger.AddLog(tmp + Environment.NewLine);
                Console.WriteLine(tmp);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
