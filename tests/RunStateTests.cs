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
                Assert.Contains("ERROR - Invalid COM port", program.Run("Read MAC", null));
                program.AnswerFileDialog(false);
                program.Run("Read entire chip", "COMnorun");
                Assert.Equal("START", program.Controls.button_Start.Text);
                Assert.Equal(before, program.Logs());
            }
        }

        [Fact]
        public void MergeReportsItsOwnResult()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string app = Binary("result-app.bin", 5000);
                string cert = Binary("result-cert.bin", 0x3000);
                Assert.Contains("------ ERROR ------", program.Run("Program App Only", "COMresult", app: app, offset: "0x400000"));

                program.AnswerFileDialog(true);
                string log = program.Run("Merge App and Certificate (both existing)", "COMresult", app: app, cert: cert, offset: "0x1000");
                Assert.DoesNotContain("------ ERROR ------", log);
                Assert.Contains("OPERATION COMPLETED", log);

                program.AnswerFileDialog(true);
                log = program.Run("Merge App and Certificate (both existing)", "COMresult", app: Path.Combine(WorkFolder, "no-such.bin"), cert: cert);
                Assert.Contains("### ERROR : application file not exists", log);
                Assert.Contains("------ ERROR ------", log);
            }
        }
    }
}
