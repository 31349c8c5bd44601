/*
 * Covers runs that fail before or at their first tool, and checks that a result from an earlier
 * run never carries into the next one: no log is created, START comes back, and the error banner
 * appears instead of a completion.
 */
using System.IO;
using Xunit;
using static IOTModuleProgrammer_dotNETFramework.Tests.ProgramDriver;

namespace IOTModuleProgrammer_dotNETFramework.Tests
{
    /// <summary>What a run leaves behind when it can't start, and the merge step's own result.</summary>
    public class RunStateTests
    {
        [Fact]
        public void SetupThatStartsNoRunLeavesStartAndNoLog()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string[] before = program.Logs();
                // A null port is refused with an error before anything starts, and a cancelled
                // file dialog ends the read the same way; neither may create a log file.
                Assert.Contains("ERROR - Invalid COM port", program.Run("Read MAC", null));
                program.AnswerFileDialog(false);
                program.Run("Read entire chip", "COMnorun");
                Assert.Equal("START", program.Controls.button_Start.Text);
                Assert.Equal(before, program.Logs());
            }
        }

        /// <summary>
        /// A tool that can't start fails its step, though the run before it (here the program's
        /// start) left a success behind.
        /// </summary>
        [Theory]
        [InlineData("Erase entire chip", false)]
        [InlineData("Program Custom Binary (no erase)", false)]
        [InlineData("Program Certificate Only (existing)", false)]
        [InlineData("Read entire chip", true)]
        [InlineData("Read certificates", true)]
        [InlineData("Generate Certificates Only", false)]
        public void ToolThatCannotStartFailsTheRun(string operation, bool fileDialog)
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string binary = Binary("nostart.bin", 0x3000);
                // Both tool paths point at files that do not exist, so whichever tool an operation
                // starts first cannot be launched.
                program.Paths.esptool_exe_path = Path.Combine(WorkFolder, "no-esptool.exe");
                program.Paths.nvs_gen_exe_path = Path.Combine(WorkFolder, "no-nvs_partition_gen.exe");
                // Only the read operations ask where to save, so only their cases answer the
                // dialog.
                if (fileDialog) program.AnswerFileDialog(true);
                // The fixed MAC keeps Generate Certificates Only from reading the MAC through
                // esptool, as ForcedMacNamesEverythingWithoutReadingIt shows.
                string log = program.Run(operation, "COMnostart", app: binary, cert: binary, mac: "aa-bb-cc-00-00-04");
                Assert.Contains("------ ERROR ------", log);
                Assert.DoesNotContain("OPERATION COMPLETED", log);
            }
        }

        [Fact]
        public void MergeReportsItsOwnResult()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string app = Binary("result-app.bin", 5000);
                string cert = Binary("result-cert.bin", 0x3000);
                // This run fails at the stub's range check and leaves an error behind, which the
                // merge run that follows must not report as its own.
                Assert.Contains("------ ERROR ------", program.Run("Program App Only", "COMresult", app: app, offset: "0x400000"));

                program.AnswerFileDialog(true);
                string log = program.Run("Merge App and Certificate (both existing)", "COMresult", app: app, cert: cert, offset: "0x1000");
                Assert.DoesNotContain("------ ERROR ------", log);
                Assert.Contains("OPERATION COMPLETED", log);

                program.AnswerFileDialog(true);
                // A missing app file makes the merge print its own error line as well as the error
                // banner.
                log = program.Run("Merge App and Certificate (both existing)", "COMresult", app: Path.Combine(WorkFolder, "no-such.bin"), cert: cert);
                Assert.Contains("### ERROR : application file not exists", log);
                Assert.Contains("------ ERROR ------", log);
            }
        }
    }
}
