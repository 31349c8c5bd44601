/*
 * Runs esptool's erase_flash command for the selected COM port on a separate BackgroundWorker and
 * records the result in the shared DeviceInfoClass. Start launches the worker, whose DoWork blocks
 * on the tool until it exits. Meanwhile the output and error handlers copy each line to the log
 * box, the text log and the console. Cmd_Exited stores the tool's exit code, which the caller
 * reads once IsBusy turns false. Abort kills the tool and every process it spawned.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;
// https://stackoverflow.com/questions/5901679/kill-process-tree-programmatically-in-c-sharp
using System.Management;
using System.Linq;


namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessEraseClass
    {
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;

        ProgramPathsClass programPaths;
        ControlsClass controls;

        BackgroundWorker backgroundWorker;

        Process cmd;

        public ProcessEraseClass(ControlsClass controlsClass, ProgramPathsClass in_programPaths, DeviceInfoClass in_deviceInfo, TxtLoggerClass in_txtLogger)
        {
            programPaths = in_programPaths;
            controls = controlsClass;
            deviceInfo = in_deviceInfo;
            txtLogger = in_txtLogger;

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = false;
            backgroundWorker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// A call while busy requests cancellation and returns without starting a second run.
        /// </summary>
        public void Start()
        {
            if (backgroundWorker.IsBusy)
            {
                backgroundWorker.CancelAsync();
                return;
            }
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Stays true until DoWork returns, which happens after WaitForExit, so the caller's
        /// polling loop covers the whole tool run.
        /// </summary>
        public bool IsBusy()
        {
            return backgroundWorker.IsBusy;
        }

        /// <summary>
        /// cmd is assigned inside DoWork, so an Abort right after Start can find it still null, with
        /// no tool to stop yet.
        /// </summary>
        public void Abort()
        {
            if (backgroundWorker.IsBusy == true && cmd != null)
            {
                KillProcessAndChildrens(cmd.Id);
            }
        }

        // https://stackoverflow.com/questions/5901679/kill-process-tree-programmatically-in-c-sharp
        private void KillProcessAndChildrens(int pid)
        {
            // Children are listed by ParentProcessID before the parent is killed, then each child
            // is handled recursively. For esptool with id 100, a child 200 and a grandchild 300,
            // process 100 dies first, then 200, then 300.
            ManagementObjectSearcher processSearcher = new ManagementObjectSearcher
              ("Select * From Win32_Process Where ParentProcessID=" + pid.ToString());
            ManagementObjectCollection processCollection = processSearcher.Get();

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
                    KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"])); //kill child processes(also kills childrens of childrens etc.)
                }
                processCollection.Dispose();
            }
            processSearcher.Dispose();
        }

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

            // Releases the Process object once the worker has finished with it.
            if(cmd != null)  cmd.Dispose();
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cmd_Exited sets the tool's exit code; a tool that never starts leaves this failure.
            deviceInfo.val_exit_code = -99;
            ProcessStep_EraseFlash();
        }

        private void ProcessStep_EraseFlash()
        {
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Erase ESP32 Flash");

            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.esptool_exe_path;
            // With COM3 selected, the arguments are -p COM3 -b 921600 erase_flash.
            cmd.StartInfo.Arguments = "-p " + deviceInfo.com + " -b 921600 erase_flash";
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            // Both streams are redirected so their lines arrive through the two handlers below.
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.OutputDataReceived += new DataReceivedEventHandler(Cmd_OutputDataReceived);
            cmd.ErrorDataReceived += new DataReceivedEventHandler(Cmd_ErrorDataReceived);
            cmd.Exited += new EventHandler(Cmd_Exited);
            // Exited is raised only when EnableRaisingEvents is true; without it val_exit_code
            // would keep -99.
            cmd.EnableRaisingEvents = true;
            cmd.Start();
            // The asynchronous reads can begin only after Start. WaitForExit then blocks this
            // worker thread, so IsBusy stays true until the tool ends.
            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
            cmd.WaitForExit();
        }

        private void Cmd_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            // A null line marks the end of the stream.
            if(data == null)
            {
                return;
            }
            
            try
            {
                controls.UpdateTextBox(controls.textBox_Log, data + Environment.NewLine);
                txtLogger.AddLog(data + Environment.NewLine);
                Console.WriteLine(data);
            }
            catch (Exception ex) { Console.WriteLine(ex); }

            try
            {
                // Also picks up a MAC from the erase output if none has been read yet. For
                // example, MAC: 24:0A:C4:12:34:56 becomes 24-0a-c4-12-34-56, and flag_mac_read
                // stops later lines from replacing it.
                if(deviceInfo.flag_mac_read == false && data.Contains("MAC: ") == true)
                {
                    deviceInfo.mac = data.Replace("MAC: ", "").Replace(":", "-").Trim().ToLower();
                    deviceInfo.flag_mac_read = true;
                    Console.WriteLine("Read MAC: " + deviceInfo.mac);
                }
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }

        private void Cmd_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            if (data == null)
            {
                return;
            }

            try
            {
                // Error output is logged like normal output but never searched for a MAC.
                controls.UpdateTextBox(controls.textBox_Log, data + Environment.NewLine);
                txtLogger.AddLog(data + Environment.NewLine);
                Console.WriteLine(data);
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }

        private void Cmd_Exited(object sender, EventArgs e)
        {
            // If ExitCode cannot be read, the handler returns and val_exit_code keeps the -99 set
            // in DoWork, so the step counts as failed.
            Process cmd = sender as Process;
            try
            {
                deviceInfo.val_exit_code = cmd.ExitCode;
            }
            catch (Exception ex) { Console.WriteLine(ex); return; }
            
            try
            {
                string data = "Exit code: " + deviceInfo.val_exit_code + Environment.NewLine;
                controls.UpdateTextBox(controls.textBox_Log, data + Environment.NewLine);
                txtLogger.AddLog(data + Environment.NewLine);
                Console.WriteLine(data);
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
    }
}
