/*
 * Builds one flash image from the application and certificate binaries named in the form's text
 * boxes, working on a BackgroundWorker thread. The image is a 4 MiB buffer of 0xFF with the
 * application copied near its start and the certificate binary at a board-dependent address.
 * Everything from the hex offset in textBox_BinOffset to the end is saved to
 * deviceInfo.merge_path. deviceInfo.val_exit_code is -99 while merging and becomes 0 only after
 * the file is written, so a missing input or an exception leaves -99.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Management;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessMergeBinClass
    {
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;
        ProgramPathsClass programPaths;
        ControlsClass controls;
        BackgroundWorker backgroundWorker;        

        public ProcessMergeBinClass(ControlsClass controlsClass, ProgramPathsClass in_programPaths, DeviceInfoClass in_deviceInfo, TxtLoggerClass in_txtLogger)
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
        /// During a run it only requests cancellation; when idle it starts MergeBinaries on a
        /// thread-pool thread.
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

        public void Abort()
        {
            if (backgroundWorker.IsBusy)
            {
            }
        }
        /// <summary>
        /// Recursive WMI walk: each call lists the children of pid, kills pid, then recurses into
        /// each child, so for 50 with child 60 with child 70 the kills go 50, then 60, then 70.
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
            }
        }

        /// <summary>
        /// An early return from MergeBinaries still counts as completed here; val_exit_code, left
        /// at -99 in that case, carries the real outcome.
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
        }
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //Merge
            MergeBinaries();
        }

        private void MergeBinaries()
        {
            deviceInfo.val_exit_code = -99;
            // Hex text: 10000 gives 65536. Text that is not hexadecimal throws FormatException,
            // ending DoWork with e.Error.
            int offset = Convert.ToInt32(controls.textBox_BinOffset.Text, 16);
            // 4194304 bytes is 4 MiB; filling it with 255 makes every byte that no file covers
            // read 0xFF in the saved image.
            byte[] buffer = new byte[4194304];
            for (int i=0; i<buffer.Length; i++)
            {
                buffer[i] = 255;
            }

            // 0x1B000 is 110592; 0x3F0000 is 4128768, which leaves 65536 bytes before the end of
            // the buffer for the Voice certificate binary.
            int certOffset = 0x1B000;
            if(deviceInfo.board == "Voice")
            {
                certOffset = 0x3F0000;
            }
            //Check if files exists            
            if (!File.Exists(controls.textBox_AppBinFileName.Text))
            {
                controls.UpdateTextBox(controls.textBox_Log, "### ERROR : application file not exists");
                return;
            }

            if (!File.Exists(controls.textBox_CertBinFileName.Text))
            {
                controls.UpdateTextBox(controls.textBox_Log, "### ERROR : certificates file not exists");
                return;
            }

            controls.UpdateTextBox(controls.textBox_Log, "Merge files");
            byte[] fileAppBin = File.ReadAllBytes(controls.textBox_AppBinFileName.Text);
            byte[] fileCertBin = File.ReadAllBytes(controls.textBox_CertBinFileName.Text);            

            // The application starts at 0x1000 (4096) for AT and at 0 otherwise. A file longer
            // than the room from its start to the end of the buffer makes BlockCopy throw
            // ArgumentException; the certificate is copied second, so it wins where the two
            // overlap.
            if (deviceInfo.board == "AT")
            {
                Buffer.BlockCopy(fileAppBin, 0, buffer, 0x1000, fileAppBin.Length);
            }
            else
            {
                Buffer.BlockCopy(fileAppBin, 0, buffer, 0, fileAppBin.Length);
            }
            
            Buffer.BlockCopy(fileCertBin, 0, buffer, certOffset, fileCertBin.Length);

            // Bytes before offset are dropped, so the file holds 4194304 - offset bytes: with
            // offset 0x10000 it is 4128768 bytes starting at image address 0x10000, and an offset
            // at or past 4 MiB gives an empty file.
            List<byte> resBytesList = new List<byte>();
            for (int i=offset; i<buffer.Length; i++)
            {
                resBytesList.Add(buffer[i]);
            }

            controls.UpdateTextBox(controls.textBox_Log, "Save file");
            string fileName = deviceInfo.merge_path;
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            byte[] resBytes = resBytesList.ToArray();
            File.WriteAllBytes(fileName, resBytes);

            controls.UpdateTextBox(controls.textBox_Log, "Operation completed");
            deviceInfo.val_exit_code = 0;
        }

        //UI
        private void Cmd_OutputDataReceived(Object sender, DataReceivedEventArgs e)
        {
            // Logs each line a redirected Process prints to the form, the text log and the
            // console; a null e.Data ends the stream.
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
        }
        private void Cmd_ErrorDataReceived(Object sender, DataReceivedEventArgs e)
        {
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
        /// Copies a Process exit code into val_exit_code and logs it; if ExitCode cannot be read,
        /// it returns without logging.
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
