/*
 * Runs a configured sequence of ESP32 device operations on a background thread and reports the
 * outcome to the form. StartProcedure is subscribed to the start button's click event. It reads
 * every setting from the controls into one shared DeviceInfoClass, checks the input paths, asks
 * for output file names, opens a text log and starts the worker. DoWork then runs each selected
 * step through its own Process*Class, polling it until it is idle and stopping at the first
 * non-zero exit code or cancel request. The completion handler writes the final verdict, closes
 * the log and restores the button text.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ParallelProcessClass
    {
        ProgramPathsClass programPaths;
        ControlsClass controls;
        BackgroundWorker backgroundWorker;
        /// <summary>
        /// Created new in StartProcedure for each run that actually starts, and closed by the
        /// completed handler; it stays null until the first run.
        /// </summary>
        TxtLoggerClass txtLogger;

        /// <summary>
        /// A single instance lives as long as this object. StartProcedure overwrites its settings
        /// on each run, and every step class gets the same reference. The steps write results such
        /// as mac and val_exit_code back into it for later steps and for the completed handler.
        /// </summary>
        DeviceInfoClass deviceInfo = new DeviceInfoClass();

        /// <summary>
        /// Subscribes the three button events to this object's handlers. Also prepares the one
        /// BackgroundWorker that is reused for every run; progress reporting is off because
        /// progress is pushed to the controls directly.
        /// </summary>
        public ParallelProcessClass(ProgramPathsClass in_programPaths, ControlsClass controlsClass)
        {
            programPaths = in_programPaths;

            controls = controlsClass;
            controls.button_Start_onClick += new ControlsClass.OnClickEvent(StartProcedure);
            controls.button_LoadApp_onClick += new ControlsClass.OnClickEvent(LoadAppFile);
            controls.button_LoadCert_onClick += new ControlsClass.OnClickEvent(LoadCertFile);

            txtLogger = null;

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = false;
            backgroundWorker.DoWork += new DoWorkEventHandler(BackGroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackGroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// The same button both starts and cancels. While a run is active, a click only requests
        /// cancellation, which DoWork notices the next time WaitActions polls. Otherwise it gathers
        /// settings, rejects invalid setups before anything is opened, and starts the worker.
        /// </summary>
        public void StartProcedure()
        {
            if (backgroundWorker.IsBusy)
            {
                backgroundWorker.CancelAsync();
                return;
            }

            controls.SetTextBox(controls.textBox_ReadMAC, "");
            controls.SetTextBox(controls.textBox_Log, "");

            // The result is cast with as, so a missing or non-string selection becomes null. The
            // check below catches that case along with an empty port name.
            deviceInfo.com = controls.ComboGetSelectedItem(controls.comboBox_COM) as string;
            if (deviceInfo.com == null || deviceInfo.com == "")
            {
                controls.UpdateProgressBar(controls.progressBar_Process, 0);
                controls.SetTextBox(controls.textBox_Log, "ERROR - Invalid COM port");
                return;
            }

            // SetOperations turns the chosen operation text into the op_* flags that drive the
            // path checks and dialogs below and the step selection in DoWork.
            deviceInfo.SetOperations(controls.ComboGetSelectedItem(controls.comboBox_Operation) as string);

            deviceInfo.SetBoardType(controls.ComboGetSelectedItem(controls.comboBox_Board) as string);

            deviceInfo.serial_number = controls.ReadTextBox(controls.textBox_SN);

            deviceInfo.SetAWS(controls.ComboGetSelectedItem(controls.comboBox_AWS) as string);

            deviceInfo.SetForcedMAC(controls.ReadTextBox(controls.textBox_MAC));

            deviceInfo.bin_offset = controls.ReadTextBox(controls.textBox_BinOffset);

            deviceInfo.app_bin_path = controls.ReadTextBox(controls.textBox_AppBinFileName);
            // Paths are checked only for the operations that use them; for example, an empty app
            // path is accepted when op_prog_app_bin is false. On failure the bar jumps to 100, but
            // the button stays START because the worker never starts.
            if (deviceInfo.op_prog_app_bin == true && !File.Exists(deviceInfo.app_bin_path))
            {
                //invalid setup
                controls.UpdateProgressBar(controls.progressBar_Process, 100);
                controls.SetTextBox(controls.textBox_Log, "------ INVALID PATH FOR APP BINARY ------");
                return;
            }

            deviceInfo.cert_bin_path = controls.ReadTextBox(controls.textBox_CertBinFileName);
            if (deviceInfo.op_prog_cert_bin == true && !File.Exists(deviceInfo.cert_bin_path))
            {
                //invalid setup
                controls.UpdateProgressBar(controls.progressBar_Process, 100);
                controls.SetTextBox(controls.textBox_Log, "------ INVALID PATH FOR CERTIFICATE BINARY ------");
                return;
            }

            // select paths for binaries
            if (deviceInfo.op_readout_all == true)
            {
                // CheckFileExists and CheckPathExists are off so the user can name an output file
                // that does not exist yet. Cancelling the dialog abandons the whole run before any
                // log is opened.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.CheckFileExists = false;
                openFileDialog.CheckPathExists = false;
                openFileDialog.Multiselect = false;
                openFileDialog.FileName = "esp32_flash_readout.bin";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    deviceInfo.readout_path = openFileDialog.FileName;
                }
                else
                {
                    return;
                }
            }

            if (deviceInfo.op_readout_cert == true)
            {
                // Same dialog pattern, storing the chosen certificate readout file name in
                // readout_path.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.CheckFileExists = false;
                openFileDialog.CheckPathExists = false;
                openFileDialog.Multiselect = false;
                openFileDialog.FileName = "esp32_certificate_readout.bin";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    deviceInfo.readout_path = openFileDialog.FileName;
                }
                else
                {
                    return;
                }
            }

            if (deviceInfo.op_merge_bin == true)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.CheckFileExists = false;
                openFileDialog.CheckPathExists = false;
                openFileDialog.Multiselect = false;
                // Suggests a name built from the app binary's file name, so an app file app.bin
                // gives app_CERT_MERGED.bin.
                openFileDialog.FileName = Path.GetFileNameWithoutExtension(controls.textBox_AppBinFileName.Text) + "_CERT_MERGED.bin";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    deviceInfo.merge_path = openFileDialog.FileName;
                }
                else
                {
                    return;
                }
            }

            controls.UpdateProgressBar(controls.progressBar_Process, 0);

            controls.SetTextBox(controls.textBox_Log, "Process start");

            // Only a run that starts gets the CANCEL label and a log; the completed handler closes
            // the log and puts START back.
            txtLogger = new TxtLoggerClass();
            txtLogger.Open(programPaths.exe_path);
            controls.SetButtonText(controls.button_Start, "CANCEL");

            // Every setting DoWork needs is now held in deviceInfo, and txtLogger is open, so the
            // worker never reads the input controls.
            backgroundWorker.RunWorkerAsync();
        }

        public void LoadAppFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = controls.ReadTextBox(controls.textBox_AppBinFileName);
            // InitialDirectory first receives the full file path from the box. When that file does
            // not exist, it falls back to the program folder.
            if(!File.Exists(controls.ReadTextBox(controls.textBox_AppBinFileName)))
            {
                openFileDialog.InitialDirectory = programPaths.exe_path;
            }
            openFileDialog.Title = "Select merged app binary file";
            openFileDialog.Multiselect = false;
            openFileDialog.DefaultExt = "bin";
            openFileDialog.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                controls.SetTextBoxNoCRLF(controls.textBox_AppBinFileName, openFileDialog.FileName);
            }
        }

        public void LoadCertFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Unlike LoadAppFile, this dialog always starts in the program folder. The pick goes
            // into the certificate path box without a trailing line break.
            openFileDialog.InitialDirectory = programPaths.exe_path;
            openFileDialog.Title = "Select certificate binary file";
            openFileDialog.Multiselect = false;
            openFileDialog.DefaultExt = "bin";
            openFileDialog.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                controls.SetTextBoxNoCRLF(controls.textBox_CertBinFileName, openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Runs once after DoWork returns. Cancellation is tested first, so a step stopped by a
        /// cancel, which may leave a non-zero exit code, is still reported as cancelled rather than
        /// as an error.
        /// </summary>
        private void BackGroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Console.WriteLine("Process was cancelled");
                controls.UpdateTextBox(controls.textBox_Log, "---------------- OPERATION CANCELLED ----------------");
                if (txtLogger != null)
                    txtLogger.AddLog("---------------- OPERATION CANCELLED ----------------");
            }
            // A step that fails ends DoWork normally, leaving its non-zero exit code behind.
            else if (e.Error != null || deviceInfo.val_exit_code != 0)
            {
                Console.WriteLine("There was an error running the process. The thread aborted");
                controls.UpdateTextBox(controls.textBox_Log, "---------------- ERROR DURING OPERATION - ABORTED ----------------");
                if (txtLogger != null)
                    txtLogger.AddLog("---------------- ERROR DURING OPERATION - ABORTED ----------------");
            }
            else
            {
                Console.WriteLine("Process was completed");
                controls.UpdateTextBox(controls.textBox_Log, "---------------- OPERATION COMPLETED ----------------");
                if (txtLogger != null)
                    txtLogger.AddLog("---------------- OPERATION COMPLETED ----------------");
            }
            // The log is closed whatever the outcome. This handler is where the button text goes
            // back to START after a run that was started.
            if (txtLogger != null)
                txtLogger.Close();

            controls.UpdateProgressBar(controls.progressBar_Process, 100);
            controls.SetButtonText(controls.button_Start, "START");
        }

        /// <summary>
        /// Runs on the worker thread, in a fixed order: read MAC, generate certificates, erase,
        /// program app, program certificates, read out chip, read out certificates, merge. Each
        /// selected step follows the same pattern: log a numbered title, start its Process*Class,
        /// and poll until it is idle. It returns early on cancel or on a non-zero exit code, so no
        /// later step runs.
        /// </summary>
        private void BackGroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Get the BackgroundWorker that raised this event.
            BackgroundWorker worker = sender as BackgroundWorker;

            // Counts only the steps that run, so titles have no gaps. Selecting just erase and
            // program app gives STEP 1 - ERASE CHIP and STEP 2 - PROGRAM APPLICATION BINARY.
            int step_index = 0;

            string step_title = "---------------- OPERATION START ----------------";
            // StartProcedure assigns txtLogger before RunWorkerAsync, so it is non-null here.
            txtLogger.AddLog(step_title);
            controls.SetTextBox(controls.textBox_Log, step_title);
            controls.UpdateProgressBar(controls.progressBar_Process, 0);


            if (deviceInfo.op_read_mac == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - READ MAC", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                // The -99 sentinel means a step that ends without an Exited callback still counts
                // as failed. Only read MAC and certificate generation reset it here; the other
                // steps reset it themselves when they begin.
                deviceInfo.val_exit_code = -99;
                ProcessReadMacClass processReadMacClass = new ProcessReadMacClass(controls, programPaths, deviceInfo, txtLogger);
                processReadMacClass.Start();
                // Each step class runs its tool on its own worker. This thread only polls IsBusy,
                // sleeping 100 ms per pass inside WaitActions.
                while (processReadMacClass.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processReadMacClass.Abort();
                        return;
                    }
                }
                // Any non-zero code ends the run, including -99 when no exit code was recorded.
                // The completed handler reads the same code and reports an error.
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }

            // The bar moves to fixed points (10, 30, 50, 60, 70, 80, 90, 100) whether or not the
            // step before each point ran.
            controls.UpdateProgressBar(controls.progressBar_Process, 10);
            // Shows deviceInfo.mac as it currently stands, which is the read MAC step's result
            // when that step ran.
            controls.SetTextBox(controls.textBox_ReadMAC, deviceInfo.mac);

            if (deviceInfo.op_gen_cert == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - GENERATE CERTIFICATES", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                // Certificates go into a subfolder of the program folder named after the MAC, so a
                // MAC of aa-bb-cc-dd-ee-ff gives a folder of that name.
                deviceInfo.cert_gen_path = Path.Combine(programPaths.exe_path, deviceInfo.mac);
                if (File.Exists(deviceInfo.cert_gen_path) == false)
                {
                    System.IO.Directory.CreateDirectory(deviceInfo.cert_gen_path);
                }

                ProcessGenCertClass processGenCert = new ProcessGenCertClass(controls, programPaths, deviceInfo, txtLogger);
                deviceInfo.val_exit_code = -99;
                processGenCert.Start();
                while (processGenCert.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processGenCert.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }

            controls.UpdateProgressBar(controls.progressBar_Process, 30);
            // Writes deviceInfo.cert_bin_path back into the certificate path box whether or not
            // generation ran, so the box matches the value held in deviceInfo.
            controls.SetTextBoxNoCRLF(controls.textBox_CertBinFileName, deviceInfo.cert_bin_path);

            // erease flash
            if (deviceInfo.op_erase == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - ERASE CHIP", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                // ProcessEraseClass sets val_exit_code to -99 itself when its worker starts, then
                // replaces it with the tool's exit code when the tool exits.
                ProcessEraseClass processErase = new ProcessEraseClass(controls, programPaths, deviceInfo, txtLogger);
                processErase.Start();
                while (processErase.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processErase.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }

            controls.UpdateProgressBar(controls.progressBar_Process, 50);

            // program firmware
            if (deviceInfo.op_prog_app_bin == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - PROGRAM APPLICATION BINARY", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                ProcessProgAppClass processProgApp = new ProcessProgAppClass(controls, programPaths, deviceInfo, txtLogger);
                processProgApp.Start();
                while (processProgApp.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processProgApp.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }

            controls.UpdateProgressBar(controls.progressBar_Process, 60);

            // program certificate
            if (deviceInfo.op_prog_cert_bin == true || deviceInfo.op_prog_cert == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - PROGRAM CERTIFICATES BINARY", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                ProcessProgCertClass processProgCert = new ProcessProgCertClass(controls, programPaths, deviceInfo, txtLogger);
                processProgCert.Start();
                while (processProgCert.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processProgCert.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }
            controls.UpdateProgressBar(controls.progressBar_Process, 70);

            // readout firmware
            if (deviceInfo.op_readout_all == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - READOUT CHIP", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                // Reads the chip into readout_path, the file chosen in StartProcedure's first
                // dialog.
                ProcessReadChipClass processReadChip = new ProcessReadChipClass(controls, programPaths, deviceInfo, txtLogger);
                processReadChip.Start();
                while (processReadChip.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processReadChip.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }

            controls.UpdateProgressBar(controls.progressBar_Process, 80);

            if (deviceInfo.op_readout_cert == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - READOUT CERTIFICATES", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                ProcessReadCertClass processReadCert = new ProcessReadCertClass(controls, programPaths, deviceInfo, txtLogger);
                processReadCert.Start();
                while (processReadCert.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processReadCert.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }
            
            controls.UpdateProgressBar(controls.progressBar_Process, 90);

            // Writes to merge_path, which StartProcedure's merge dialog filled in before the
            // worker started.
            if (deviceInfo.op_merge_bin == true)
            {
                step_index++;
                step_title = String.Format("---------------- STEP {0} - MERGE BINARIES", step_index);
                txtLogger.AddLog(step_title);
                controls.UpdateTextBox(controls.textBox_Log, step_title);

                ProcessMergeBinClass processMergeBin = new ProcessMergeBinClass(controls, programPaths, deviceInfo, txtLogger);
                processMergeBin.Start();
                while (processMergeBin.IsBusy() == true)
                {
                    if (WaitActions(worker, e) == true)
                    {
                        //cancel has been pressed
                        processMergeBin.Abort();
                        return;
                    }
                }
                if (deviceInfo.val_exit_code != 0)
                {
                    //error durinng execution
                    controls.UpdateProgressBar(controls.progressBar_Process, 100);
                    controls.UpdateTextBox(controls.textBox_Log, "------ ERROR ------");
                    return;
                }
            }

            // Reached only when every selected step passed. The completed handler sets 100 again
            // whatever the outcome.
            controls.UpdateProgressBar(controls.progressBar_Process, 100);
        }

        /// <summary>
        /// Called in every polling loop; the 100 ms sleep sets the poll rate. When a cancel is
        /// pending, it sets e.Cancel so BackgroundWorker reports Cancelled. It returns true so the
        /// caller aborts its step.
        /// </summary>
        private bool WaitActions(BackgroundWorker backgroundWorker, DoWorkEventArgs e)
        {
            Thread.Sleep(100);
            // check cancel pending here
            if (backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
                return true;
            }

            return false;
        }
    }
}
