/*
 * Turns a module's MAC and serial number into a flashable NVS image by running external tools one
 * after another on a BackgroundWorker thread. openssl first creates a key and CSR, then signs the
 * CSR with the CA from cert_material. The signed certificate and the CA PEM are joined into a
 * chain file, a CSV naming those files and board-specific values is written, and the NVS generator
 * turns that CSV into a binary. Each file the steps create by name starts with deviceInfo.mac and
 * lies in deviceInfo.cert_gen_path. The cmd field holds the running step's process so Abort can
 * kill it, exit codes reach deviceInfo.val_exit_code through Cmd_Exited, and the binary's path
 * ends up in deviceInfo.cert_bin_path.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Management;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProcessGenCertClass
    {
        DeviceInfoClass deviceInfo;
        TxtLoggerClass txtLogger;
        ProgramPathsClass programPaths;
        ControlsClass controls;
        BackgroundWorker backgroundWorker;
        /// <summary>
        /// Holds the Process of the step running now; each step assigns a new one, so Abort and the
        /// exit-code checks in DoWork reach whichever tool started last.
        /// </summary>
        Process cmd;

        public ProcessGenCertClass(ControlsClass controlsClass, ProgramPathsClass in_programPaths, DeviceInfoClass in_deviceInfo, TxtLoggerClass in_txtLogger)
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
        /// Acts as a toggle: when idle it runs DoWork on a thread-pool thread, and during a run it
        /// only sets CancellationPending and starts nothing, since RunWorkerAsync on a busy worker
        /// would throw InvalidOperationException.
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
        /// Ends the running tool together with any process it spawned; cmd is null before the first
        /// step creates it. The worker then returns from WaitForExit in that step.
        /// </summary>
        public void Abort()
        {
            if (backgroundWorker.IsBusy && cmd != null)
            {                
                KillProcessAndChildrens(cmd.Id);
            }
        }
        /// <summary>
        /// Example: pid 100 has child 200, which has child 300. The call for 100 lists 200, kills
        /// 100 and recurses; the call for 200 lists 300, kills 200 and recurses; the call for 300
        /// lists nothing and kills 300.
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
        /// Prepares a value to sit between double quotes on a command line: quote characters are
        /// removed so it cannot end the quoted argument early, and trailing backslashes are trimmed
        /// so none can escape the closing quote. Example: COM3\ becomes COM3, and null becomes an
        /// empty string.
        /// </summary>
        private static string SafeArg(object value)
        {
            return value == null ? "" : value.ToString().Replace("\"", "").TrimEnd('\\');
        }

        /// <summary>
        /// Reports on the console only; an exception from any step, such as a tool that cannot be
        /// started, arrives here as e.Error, while val_exit_code is what tells the rest of the
        /// program the result.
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

        /// <summary>
        /// The order is fixed: the CRT needs the CSR file, the CSV refers to the combined CRT path,
        /// and the NVS binary is built from the CSV. A failing openssl step ends the chain, and its
        /// exit code is the result. Before each later tool the code is set to -99 again, so a tool
        /// that never starts is a failure and not the earlier step's success.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //Create CSR file
            ProcessStep_GenerateCSR();
            if (cmd.ExitCode != 0) return;

            //Create CRT file
            deviceInfo.val_exit_code = -99;
            ProcessStep_GenerateCRT();
            if (cmd.ExitCode != 0) return;

            //Create NVS CSV
            ProcessStep_GenerateNVS();

            //Create NVS BIN
            deviceInfo.val_exit_code = -99;
            ProcessStep_GenerateNVSBinary();

        }
        /// <summary>
        /// The CSR comes with a new P-256 key for this module, written unencrypted beside it as
        /// mac + ".key". OU carries the serial number and CN carries the MAC.
        /// </summary>
        private void ProcessStep_GenerateCSR()
        {            
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Generate CSR file");
            
            string key_path = Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + ".key");
            string out_csr_path = Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + ".csr");

            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.openssl_exe_path;            
            // serial_number and mac are placed inside the quoted -subj value, so they pass through
            // SafeArg; the paths are quoted as built.
            cmd.StartInfo.Arguments = "req -new -subj \"/C=IT/ST=Italy/L=Milan/O=IxridexEurope/OU=" + SafeArg(deviceInfo.serial_number) + "/CN=" + SafeArg(deviceInfo.mac) + "\" -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout \"" + key_path + "\" -out \"" + out_csr_path + "\" -config \"" + programPaths.openssl_cfg_path + "\"";
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;

            // Set our event handlers to asynchronously read the output.
            cmd.OutputDataReceived += new DataReceivedEventHandler(Cmd_OutputDataReceived);
            cmd.ErrorDataReceived += new DataReceivedEventHandler(Cmd_ErrorDataReceived);
            cmd.Exited += new System.EventHandler(Cmd_Exited);
            cmd.EnableRaisingEvents = true;
            // Start throws Win32Exception when the executable cannot be found, which ends DoWork
            // with e.Error.
            cmd.Start();          

            // Reading can start only after Start; draining both pipes keeps the tool from stalling
            // on a full output buffer while WaitForExit waits.
            cmd.BeginOutputReadLine();
            cmd.BeginErrorReadLine();
            
            // Blocks the worker thread, not the caller of Start; this overload also waits until
            // every redirected output line has been handled.
            cmd.WaitForExit();

        }

        /// <summary>
        /// Signs the CSR with the CA key and certificate from cert_material, then joins the new
        /// certificate and the CA PEM into the chain file that the CSV step points to.
        /// </summary>
        private void ProcessStep_GenerateCRT()
        {           
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Generate CRT file");

            string in_csr_path = Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + ".csr");
            string out_crt_path = Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + ".crt");
            string ca_key_path = Path.Combine(programPaths.exe_path, "cert_material");
            ca_key_path = Path.Combine(ca_key_path, "ixridexCA.key");
            string ca_pem_path = Path.Combine(programPaths.exe_path, "cert_material");
            ca_pem_path = Path.Combine(ca_pem_path, "ixridexCA.pem");

            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.openssl_exe_path;            
            // -CAcreateserial creates the CA serial file when it does not exist yet; -days 36500
            // is about one hundred years.
            cmd.StartInfo.Arguments = "x509 -req -in \"" + in_csr_path + "\" -CA \"" + ca_pem_path + "\" -CAkey \"" + ca_key_path + "\" -CAcreateserial -out \"" + out_crt_path + "\" -days 36500 -sha256";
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
            
            cmd.WaitForExit();
      
            // The join runs whatever openssl returned; if no CRT was written, the StreamReader
            // below throws FileNotFoundException and DoWork ends with e.Error before its exit-code
            // check.
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Unify in single " + deviceInfo.mac + "AndIxridexCA.crt file");
            StreamReader iFile1 = new StreamReader(out_crt_path);
            StreamReader iFile2 = new StreamReader(ca_pem_path);
            
            StreamWriter oFile = new StreamWriter(Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + "AndIxridexCA.crt"));
            
            // Copying line by line writes each line with Environment.NewLine, so the CA's first
            // line starts on its own line even when the CRT file has no final newline.
            string line = iFile1.ReadLine();            
            while (line != null)
            {
                oFile.WriteLine(line);
                line = iFile1.ReadLine();
            }

            line = iFile2.ReadLine();
            while (line != null)
            {
                oFile.WriteLine(line);
                line = iFile2.ReadLine();
            }

            iFile2.Close();
            iFile1.Close();
            oFile.Flush();
            oFile.Close();
        }

        /// <summary>
        /// Writes the CSV the NVS generator reads: a header, a namespace row, then file rows whose
        /// value is a path to read and data rows whose value is stored as given. No process runs
        /// here, so val_exit_code keeps the CRT step's code.
        /// </summary>
        private void ProcessStep_GenerateNVS()
        {
            // csv_name is appended straight to the MAC, e.g. aa-bb-cc-dd-ee-ff plus _nvs.csv gives
            // aa-bb-cc-dd-ee-ff_nvs.csv; GenerateNVSBinary builds the same name to find the file.
            string nvs_csv_filename = deviceInfo.mac + deviceInfo.csv_name;
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Generate NVS partition file " + nvs_csv_filename);
            StreamWriter oFile = new StreamWriter(Path.Combine(deviceInfo.cert_gen_path, nvs_csv_filename));

            string root_ca_path = Path.Combine(programPaths.exe_path, "cert_material");
            root_ca_path = Path.Combine(root_ca_path, "AmazonRootCA1.pem");
            // Forward slashes in the configured paths become backslashes, so each path in the CSV
            // uses one separator.
            root_ca_path = root_ca_path.Replace("/", "\\");

            // The module's own key from the CSR step; the .key.bin form is the same key in DER, the
            // PEM body decoded.
            string key_path = Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + ".key");
            string key_bin_path = key_path + ".bin";
            // Lines starting with ----- are the PEM BEGIN and END markers; the rest is joined and
            // decoded, and text that is not valid Base64 makes FromBase64String throw
            // FormatException.
            File.WriteAllBytes(key_bin_path, Convert.FromBase64String(string.Concat(File.ReadAllLines(key_path).Where(line => !line.StartsWith("-----")))));
            key_path = key_path.Replace("/", "\\");
            key_bin_path = key_bin_path.Replace("/", "\\");

            string device_crt_path = Path.Combine(deviceInfo.cert_gen_path, deviceInfo.mac + "AndIxridexCA.crt");
            device_crt_path = device_crt_path.Replace("/", "\\");

            // Board names match exactly, case included. Voice gets namespace cert, the PEM key and
            // the serial; Robot gets namespace nvs_ext, the DER key, endpoint, port and serial;
            // any other board gets the Robot rows without the serial.
            if (deviceInfo.board == "Voice")
            {
                oFile.WriteLine("key,type,encoding,value");
                oFile.WriteLine("cert,namespace,,");
                oFile.WriteLine("rootca,file,binary," + root_ca_path);
                oFile.WriteLine("cert,file,binary," + device_crt_path);
                oFile.WriteLine("priv,file,binary," + key_path);                
                oFile.WriteLine("serial,data,binary," + deviceInfo.serial_number);
            }
            else if (deviceInfo.board == "Robot")
            {
                
                oFile.WriteLine("key,type,encoding,value");
                oFile.WriteLine("nvs_ext,namespace,,");
                oFile.WriteLine("aws-root-ca.pem,file,binary," + root_ca_path);
                oFile.WriteLine("device.pem.crt,file,binary," + device_crt_path);
                oFile.WriteLine("device.pem.key,file,binary," + key_bin_path);
                oFile.WriteLine("host-address,data,binary," + deviceInfo.aws_endpoint_addr);
                oFile.WriteLine("host-port,data,binary," + "8883");
                oFile.WriteLine("sn,data,binary," + deviceInfo.serial_number);
            }
            else
            {
                
                oFile.WriteLine("key,type,encoding,value");
                oFile.WriteLine("nvs_ext,namespace,,");
                oFile.WriteLine("aws-root-ca.pem,file,binary," + root_ca_path);
                oFile.WriteLine("device.pem.crt,file,binary," + device_crt_path);
                oFile.WriteLine("device.pem.key,file,binary," + key_bin_path);
                oFile.WriteLine("host-address,data,binary," + deviceInfo.aws_endpoint_addr);
                oFile.WriteLine("host-port,data,binary," + "8883");
            }

            oFile.Flush();
            oFile.Close();
        }

        /// <summary>
        /// Builds the binary from the CSV and leaves its path in deviceInfo.cert_bin_path, which
        /// ProcessProgCertClass flashes.
        /// </summary>
        private void ProcessStep_GenerateNVSBinary()
        {            
            string nvs_bin_filename = deviceInfo.mac + deviceInfo.nvs_bin_name;
            controls.UpdateTextBox(controls.textBox_Log, "---------------- Generate NVS binary " + nvs_bin_filename);

            string out_bin_path = Path.Combine(deviceInfo.cert_gen_path, nvs_bin_filename);
            string in_csv_filename = deviceInfo.mac + deviceInfo.csv_name;
            string in_csv_path = Path.Combine(deviceInfo.cert_gen_path, in_csv_filename);

            cmd = new Process();
            cmd.StartInfo.FileName = programPaths.nvs_gen_exe_path;            
            cmd.StartInfo.Arguments = "--input \"" + in_csv_path + "\"" + " --output \"" + out_bin_path + "\" --size \"" + SafeArg(deviceInfo.nvs_bin_size) + "\"";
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
          
            cmd.WaitForExit();
            // Set after WaitForExit whatever the exit code; val_exit_code, filled by Cmd_Exited,
            // tells whether the binary was built.
            deviceInfo.cert_bin_path = out_bin_path;
        }

        //UI
        private void Cmd_OutputDataReceived(Object sender, DataReceivedEventArgs e)
        {
            // Called on a thread-pool thread for each line; a null e.Data marks the end of the
            // stream and carries nothing to log.
            var outputLine = e.Data;
            if (outputLine == null)
            {
                return;
            }
            // An exception escaping this thread-pool callback would end the application, so
            // failures while logging only go to the console.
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
        /// Copies the exit code into deviceInfo.val_exit_code; if ExitCode cannot be read, the
        /// value set before the step stays and nothing is logged.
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
                // tmp already ends with a newline and another is added, so each exit-code entry is
                // followed by a blank line.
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
