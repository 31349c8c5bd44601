/*
 * Runs the certificate operations through the program's controls and then checks the results with
 * openssl itself: the signed certificate, its chain with the CA, the NVS CSV and binary image, and
 * where that image lands in the stub module's flash. Each certificate is made into a folder named
 * after its MAC under the program's folder, and each test clears that folder first. A run whose
 * openssl step fails must leave the flash untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace IOTModuleProgrammer_dotNETFramework.Tests
{
    /// <summary>The jobs that make the module's certificate with openssl and the NVS generator.</summary>
    public class CertificateJobTests
    {
        /// <summary>
        /// Returns the exit code, a space, then standard output, so callers can test for success
        /// with a "0 " prefix and can compare whole outputs; standard error is not captured.
        /// </summary>
        static string Openssl(ProgramDriver program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program.Paths.openssl_exe_path, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process openssl = Process.Start(start))
            {
                string output = openssl.StandardOutput.ReadToEnd();
                openssl.WaitForExit();
                return openssl.ExitCode + " " + output;
            }
        }

        static string Folder(ProgramDriver program, string mac)
        {
            string folder = Path.Combine(program.Paths.exe_path, mac);
            // Removing a folder left by an earlier run means every file checked afterwards comes
            // from this run.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            return folder;
        }

        [Fact]
        public void GenerateCertificatesOnlyMakesTheModulesFiles()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                // Read MAC runs first so the module's MAC is known before its folder is cleared
                // and the certificates are made.
                program.Run("Read MAC", "COMgen");
                string mac = program.Mac("COMgen");
                string folder = Folder(program, mac);
                string log = program.Run("Generate Certificates Only", "COMgen");
                Assert.Contains("OPERATION COMPLETED", log);

                string crt = Path.Combine(folder, mac + ".crt");
                string ca = Path.Combine(program.Paths.exe_path, "cert_material", "ixridexCA.pem");
                Assert.True(File.Exists(Path.Combine(folder, mac + ".csr")));
                // With -nameopt compat openssl prints the subject in slash-separated form, so the
                // OU carrying the serial number, followed by the CN carrying the MAC, can be
                // checked as one substring.
                string subject = Openssl(program, "x509 -noout -subject -nameopt compat -in \"" + crt + "\"");
                Assert.Contains("/OU=" + program.Controls.textBox_SN.Text + "/CN=" + mac, subject);
                // openssl verify exits with 0 only when the certificate chains to the CA file.
                Assert.StartsWith("0 ", Openssl(program, "verify -CAfile \"" + ca + "\" \"" + crt + "\""));
                string chain = File.ReadAllText(Path.Combine(folder, mac + "AndIxridexCA.crt"));
                // The chain file is exactly the device certificate followed by the CA certificate,
                // with nothing in between.
                Assert.Equal(File.ReadAllText(crt) + File.ReadAllText(ca), chain);
                Assert.True(File.Exists(Path.Combine(folder, mac + "_nvs_ext.csv")));

                string nvs = Path.Combine(folder, mac + "_nvs_ext.bin");
                byte[] image = File.ReadAllBytes(nvs);
                // 0x3000 bytes is the NVS image size for the default AT board; the Voice image is
                // 0x10000 bytes, as EachBoardGetsItsOwnCsvRows checks.
                Assert.Equal(0x3000, image.Length);
                // The chain text appears verbatim in the image, so the files are stored byte for
                // byte.
                Assert.Contains(chain, Encoding.UTF8.GetString(image));
                Assert.Equal(nvs, program.Controls.textBox_CertBinFileName.Text);

                // The certificate carries the module's own key, which also goes to the image in DER;
                // the next module gets another key.
                string key = Path.Combine(folder, mac + ".key");
                string publicKey = Openssl(program, "x509 -noout -pubkey -in \"" + crt + "\"");
                Assert.Equal(publicKey, Openssl(program, "pkey -pubout -in \"" + key + "\""));
                Assert.Equal(publicKey, Openssl(program, "pkey -pubout -inform DER -in \"" + key + ".bin\""));
                // A second MAC, given its own cleared folder, must get a different public key, so
                // each run makes a new key pair.
                string other = "aa-bb-cc-00-00-03";
                string otherFolder = Folder(program, other);
                program.Run("Generate Certificates Only", "COMgen", mac: other);
                Assert.NotEqual(publicKey, Openssl(program, "x509 -noout -pubkey -in \"" + Path.Combine(otherFolder, other + ".crt") + "\""));
            }
        }

        [Fact]
        public void ForcedMacNamesEverythingWithoutReadingIt()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string mac = "aa-bb-cc-00-11-22";
                string folder = Folder(program, mac);
                // Passing mac fixes the MAC, so the run must not read it from the module, must
                // still show it in the MAC box, and must name the certificate and the image after
                // it.
                string log = program.Run("Generate Certificates Only", "COMforced", mac: mac);
                Assert.DoesNotContain("READ MAC", log);
                Assert.Equal(mac, program.Controls.textBox_ReadMAC.Text.Trim());
                Assert.Contains("/CN=" + mac, Openssl(program, "x509 -noout -subject -nameopt compat -in \"" + Path.Combine(folder, mac + ".crt") + "\""));
                Assert.True(File.Exists(Path.Combine(folder, mac + "_nvs_ext.bin")));
            }
        }

        [Fact]
        public void ProgramCertificateOnlyGenerateFlashesTheNvsImage()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMgencert", 0x00);
                program.Run("Program Certificate Only (generate)", "COMgencert");
                string mac = program.Mac("COMgencert");
                byte[] image = File.ReadAllBytes(Path.Combine(program.Paths.exe_path, mac, mac + "_nvs_ext.bin"));
                byte[] flash = program.Flash("COMgencert");
                Assert.Equal(image, ProgramDriver.Slice(flash, 0x1B000, 0x3000));
                // Because Module was given 0x00, the untouched first byte shows that this
                // operation writes only the NVS image at 0x1B000 and does not erase the chip.
                Assert.Equal(0x00, flash[0]);
            }
        }

        [Fact]
        public void ProgramAppAndCertificateGenerateDoesItAllInOneRun()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMall", 0x00);
                string app = ProgramDriver.Binary("all-app.bin", 5000);
                string log = program.Run("Program App and Certificate (generate)", "COMall", app: app);
                Assert.Contains("STEP 5 - PROGRAM CERTIFICATES BINARY", log);
                string mac = program.Mac("COMall");
                byte[] image = File.ReadAllBytes(Path.Combine(program.Paths.exe_path, mac, mac + "_nvs_ext.bin"));
                byte[] flash = program.Flash("COMall");
                Assert.Equal(File.ReadAllBytes(app), ProgramDriver.Slice(flash, 0x1000, 5000));
                Assert.Equal(image, ProgramDriver.Slice(flash, 0x1B000, 0x3000));
                // flash[0] reads 0xFF here, unlike in the certificate-only run, because this run
                // erases the chip before writing the app at 0x1000 and the image at 0x1B000.
                Assert.Equal(0xFF, flash[0]);
            }
        }

        [Fact]
        public void EachBoardGetsItsOwnCsvRows()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string mac = "aa-bb-cc-00-00-01";
                string folder = Folder(program, mac);
                // The CSV holds Windows paths, so the expected lines turn slashes into backslashes
                // on any host, and the material folder path ends with a backslash before each file
                // name.
                string material = Path.Combine(program.Paths.exe_path, "cert_material").Replace("/", "\\") + "\\";
                string chain = Path.Combine(folder, mac + "AndIxridexCA.crt").Replace("/", "\\");
                string key = Path.Combine(folder, mac + ".key").Replace("/", "\\");
                string serial = program.Controls.textBox_SN.Text;

                // PROD chooses the endpoint written to host-address; the selection stays in place
                // for the Voice run, whose rows have no endpoint.
                program.Controls.comboBox_AWS.SelectedItem = "PROD";
                program.Run("Generate Certificates Only", "COMcsv", board: "EPP", mac: mac);
                // EPP puts its rows under the nvs_ext namespace and points device.pem.key at the
                // DER key file ending in .bin.
                Assert.Equal(new[] { "key,type,encoding,value", "nvs_ext,namespace,,",
                    "aws-root-ca.pem,file,binary," + material + "AmazonRootCA1.pem",
                    "device.pem.crt,file,binary," + chain,
                    "device.pem.key,file,binary," + key + ".bin",
                    "host-address,data,binary,prod-endpoint.iot.example", "host-port,data,binary,8883" },
                    File.ReadAllLines(Path.Combine(folder, mac + "_nvs_ext.csv")));

                program.Run("Generate Certificates Only", "COMcsv", board: "Voice", mac: mac);
                // Voice uses the cert namespace, the PEM key file itself and the serial number
                // from the SN box, and its CSV and image names carry a _VOICE suffix.
                Assert.Equal(new[] { "key,type,encoding,value", "cert,namespace,,",
                    "rootca,file,binary," + material + "AmazonRootCA1.pem",
                    "cert,file,binary," + chain,
                    "priv,file,binary," + key,
                    "serial,data,binary," + serial },
                    File.ReadAllLines(Path.Combine(folder, mac + "_VOICE_nvs_ext.csv")));
                Assert.Equal(0x10000, new FileInfo(Path.Combine(folder, mac + "_VOICE_nvs_ext.bin")).Length);

                program.Controls.comboBox_AWS.SelectedItem = "TEST";
                program.Run("Generate Certificates Only", "COMcsv", board: "Robot", mac: mac);
                string[] robot = File.ReadAllLines(Path.Combine(folder, mac + "_ROBOT_nvs_ext.csv"));
                // Rows are counted from 0 at the header, so index 5 is the host-address row and
                // index 7 the sn row; with TEST selected the endpoint changes.
                Assert.Equal("host-address,data,binary,test-endpoint.iot.example", robot[5]);
                Assert.Equal("sn,data,binary," + serial, robot[7]);
            }
        }

        [Fact]
        public void FailingOpensslFlashesNothing()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string mac = "aa-bb-cc-00-00-02";
                Folder(program, mac);
                program.Module("COMnoca", 0x00);
                string caKey = Path.Combine(program.Paths.exe_path, "cert_material", "ixridexCA.key");
                // Moving the CA key away makes openssl fail to sign, and that failure must stop
                // the run before its flashing step.
                File.Move(caKey, caKey + ".away");
                try
                {
                    string log = program.Run("Program Certificate Only (generate)", "COMnoca", mac: mac);
                    Assert.Contains("------ ERROR ------", log);
                    Assert.DoesNotContain("PROGRAM CERTIFICATES BINARY", log);
                }
                finally
                {
                    // The key is put back in finally, so later tests in the same program folder
                    // still find it even when an assertion above fails.
                    File.Move(caKey + ".away", caKey);
                }
                // Every byte still reading 0x00 shows that nothing reached the module, not even an
                // erase.
                Assert.All(program.Flash("COMnoca"), b => Assert.Equal(0x00, b));
            }
        }
    }
}
