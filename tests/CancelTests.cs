/*
 * Checks that pressing START again during a run cancels it. The screen log and the run's log file
 * must end with the cancel banner, no esptool process may be left on the port, and the flash must
 * stay as the erase left it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace IOTModuleProgrammer_dotNETFramework.Tests
{
    public class CancelTests
    {
        /// <summary>The esptool processes that work on a port, from this machine's process table.</summary>
        static string[] EsptoolRuns(string port)
        {
            // Each folder under /proc whose name starts with a digit is a process, and its cmdline
            // file holds that process's arguments, so matching on esptool.exe and the port name
            // finds the runs on that port. A process that ends between the listing and the read
            // throws an IOException and is counted as nothing.
            return Directory.GetDirectories("/proc").Where(p => char.IsDigit(Path.GetFileName(p)[0])).Select(p =>
            {
                try { return File.ReadAllText(Path.Combine(p, "cmdline")); }
                catch (IOException) { return ""; }
            }).Where(line => line.Contains("esptool.exe") && line.Contains(port)).ToArray();
        }

        [Fact]
        public void StartPressedAgainCancelsTheRun()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMcancel", 0x00);
                // A 1 MiB image keeps the stub esptool in its transfer sleep (10 bits per byte at
                // the baud rate), so the second press lands while write_flash is still running.
                string app = ProgramDriver.Binary("cancel-app.bin", 0x100000);
                string[] logs = program.Logs();
                program.Start("Program App Only", "COMcancel", app: app);
                ProgramDriver.Pump(() => program.Controls.textBox_Log.Text.Contains("Moving 1048576 bytes"));
                Assert.Single(EsptoolRuns("COMcancel"));

                program.Controls.button_Start.PerformClick();
                ProgramDriver.Pump(() => program.Controls.button_Start.Text == "START");
                Assert.Contains("OPERATION CANCELLED", program.Controls.textBox_Log.Text);
                string runLog = File.ReadAllText(program.Logs().Except(logs).Single());
                Assert.EndsWith("OPERATION CANCELLED ----------------", runLog.Trim());
                Assert.Empty(EsptoolRuns("COMcancel"));
                // The stub writes its flash file only after the transfer sleep, so a write_flash
                // that is killed leaves the chip as the erase left it: all 0xFF.
                Assert.All(program.Flash("COMcancel"), b => Assert.Equal(0xFF, b));
            }
        }
    }
}
