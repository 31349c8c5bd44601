/*
 * Runs each esptool operation from START against the stub module and then checks the flash bytes.
 * Each test uses its own port name, so each gets its own flash and MAC files. Tests that need
 * untouched bytes to stand out pass 0x00 to Module, so afterwards 0xFF marks erased sectors and
 * 0x00 marks bytes the run never reached. The reads and the merge save through the file dialog,
 * which is answered in advance.
 */
using System.IO;
using System.Linq;
using Xunit;
using static IOTModuleProgrammer_dotNETFramework.Tests.ProgramDriver;

namespace IOTModuleProgrammer_dotNETFramework.Tests
{
    /// <summary>The jobs that talk to the module through esptool, run from START.</summary>
    public class ModuleJobTests
    {
        [Fact]
        public void ReadMacShowsTheModulesMac()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string log = program.Run("Read MAC", "COMmac");
                Assert.Contains("OPERATION COMPLETED", log);
                // The stub module's MAC always starts with 24:0a:c4 followed by three random
                // bytes; the program shows it with dashes and lowercase hex.
                Assert.Matches("^24-0a-c4-[0-9a-f]{2}-[0-9a-f]{2}-[0-9a-f]{2}$", program.Mac("COMmac"));
                Assert.Equal(program.Mac("COMmac"), program.Controls.textBox_ReadMAC.Text.Trim());
            }
        }

        [Fact]
        public void EraseEntireChipLeavesAllFF()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMerase", 0x00);
                program.Run("Erase entire chip", "COMerase");
                Assert.All(program.Flash("COMerase"), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void ProgramAppOnlyErasesThenWritesAtTheOffset()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMapp", 0x00);
                string app = Binary("app.bin", 5000);
                program.Run("Program App Only", "COMapp", app: app);
                byte[] flash = program.Flash("COMapp");
                Assert.Equal(File.ReadAllBytes(app), Slice(flash, 0x1000, 5000));
                // Everything outside the 5000 bytes at 0x1000 is 0xFF, including the first sector,
                // so the whole chip was erased before the write, not only the sectors the image
                // covers.
                Assert.All(Slice(flash, 0, 0x1000).Concat(flash.Skip(0x1000 + 5000)), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void ProgramCustomBinaryKeepsTheRestOfTheFlash()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMcustom", 0x00);
                string app = Binary("custom.bin", 5000);
                program.Run("Program Custom Binary (no erase)", "COMcustom", app: app, offset: "0x2000");
                byte[] flash = program.Flash("COMcustom");
                // 5000 bytes at 0x2000 end at 0x3388; the stub widens the erase to whole 0x1000
                // sectors, here 0x2000 up to 0x4000, so the bytes from 0x3388 to 0x4000 read 0xFF.
                Assert.Equal(File.ReadAllBytes(app), Slice(flash, 0x2000, 5000));
                // The sectors the image covers are erased, the others keep their bytes.
                Assert.All(Slice(flash, 0x2000 + 5000, 0x4000 - 0x2000 - 5000), b => Assert.Equal(0xFF, b));
                Assert.All(Slice(flash, 0, 0x2000).Concat(flash.Skip(0x4000)), b => Assert.Equal(0x00, b));
            }
        }

        [Fact]
        public void ProgramCertificateOnlyExistingWritesAtTheCertOffset()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMcert", 0x00);
                string cert = Binary("cert.bin", 0x3000);
                program.Run("Program Certificate Only (existing)", "COMcert", cert: cert);
                byte[] flash = program.Flash("COMcert");
                Assert.Equal(File.ReadAllBytes(cert), Slice(flash, 0x1B000, 0x3000));
                // 0x1B000 is sector-aligned, so the byte just before it keeping its 0x00 shows
                // that neither a chip erase nor the write's sector erase reached below the image.
                Assert.Equal(0x00, flash[0x1B000 - 1]);
            }
        }

        [Fact]
        public void ProgramAppAndCertificateExistingOnVoice()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMboth", 0x00);
                string app = Binary("voice-app.bin", 5000);
                string cert = Binary("voice-cert.bin", 0x10000);
                program.Run("Program App and Certificate (existing)", "COMboth", board: "Voice", app: app, cert: cert);
                byte[] flash = program.Flash("COMboth");
                Assert.Equal(File.ReadAllBytes(app), Slice(flash, 0, 5000));
                // On Voice the app goes to 0 instead of 0x1000, and the 64 KiB certificate goes to
                // 0x3F0000, the last 0x10000 bytes of the 4 MiB flash; the 0xFF gap between them
                // shows the chip was erased first.
                Assert.Equal(File.ReadAllBytes(cert), Slice(flash, 0x3F0000, 0x10000));
                Assert.All(Slice(flash, 5000, 0x3F0000 - 5000), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void ReadEntireChipSavesTheWholeFlash()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                byte[] flash = program.Module("COMreadall");
                program.AnswerFileDialog(true);
                program.Run("Read entire chip", "COMreadall");
                // With the dialog answered yes, the readout is saved under its default name in the
                // work folder, and its path is kept in readout_path.
                Assert.Equal(Path.Combine(WorkFolder, "esp32_flash_readout.bin"), program.DeviceInfo.readout_path);
                Assert.Equal(flash, File.ReadAllBytes(program.DeviceInfo.readout_path));
            }
        }

        [Fact]
        public void ReadCertificatesSavesTheCertificatePartition()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                byte[] flash = program.Module("COMreadcert");
                program.AnswerFileDialog(true);
                program.Run("Read certificates", "COMreadcert", board: "Voice");
                // On Voice, Read certificates saves the 0x10000 bytes starting at 0x3F0000, which
                // are compared here with the flash that Module returned.
                Assert.Equal(Slice(flash, 0x3F0000, 0x10000), File.ReadAllBytes(program.DeviceInfo.readout_path));
            }
        }

        [Fact]
        public void MergePutsAppAndCertificateWhereTheBoardDoes()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string app = Binary("merge-app.bin", 5000);
                string cert = Binary("merge-cert.bin", 0x3000);
                program.AnswerFileDialog(true);
                string log = program.Run("Merge App and Certificate (both existing)", "COMmerge", app: app, cert: cert);
                Assert.Contains("OPERATION COMPLETED", log);
                byte[] merged = File.ReadAllBytes(Path.Combine(WorkFolder, "merge-app_CERT_MERGED.bin"));
                // The file starts at the app offset 0x1000, where the AT board puts the app.
                Assert.Equal(FlashSize - 0x1000, merged.Length);
                Assert.Equal(File.ReadAllBytes(app), Slice(merged, 0, 5000));
                // The certificate's flash address 0x1B000 minus the file's start at 0x1000 gives
                // its place in the file: 0x1A000.
                Assert.Equal(File.ReadAllBytes(cert), Slice(merged, 0x1B000 - 0x1000, 0x3000));
                // The byte after the app is 0xFF, so the gaps in the merged file read like erased
                // flash.
                Assert.Equal(0xFF, merged[5000]);
            }
        }

        [Fact]
        public void EachRunLeavesItsLog()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                string[] before = program.Logs();
                program.Run("Erase entire chip", "COMlog");
                // Comparing the log list before and after the run must find exactly one new file,
                // this run's log.
                string log = File.ReadAllText(program.Logs().Except(before).Single());
                Assert.Contains("STEP 1 - ERASE CHIP", log);
                Assert.Contains("Chip erase completed successfully", log);
                Assert.Contains("OPERATION COMPLETED", log);
            }
        }

        [Fact]
        public void MissingBinaryRunsNothing()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMmissing", 0x00);
                string missing = Path.Combine(WorkFolder, "no-such.bin");
                Assert.Contains("INVALID PATH FOR APP BINARY", program.Run("Program App Only", "COMmissing", app: missing));
                Assert.Contains("INVALID PATH FOR CERTIFICATE BINARY", program.Run("Program Certificate Only (existing)", "COMmissing", cert: missing));
                // Both runs stop at the path check before esptool starts, so the flash keeps the
                // 0x00 it was given.
                Assert.All(program.Flash("COMmissing"), b => Assert.Equal(0x00, b));
            }
        }

        [Fact]
        public void FailingToolStopsTheRun()
        {
            using (ProgramDriver program = new ProgramDriver())
            {
                program.Module("COMfail", 0x00);
                string app = Binary("fail-app.bin", 5000);
                string cert = Binary("fail-cert.bin", 0x3000);
                // With offset 0x400000 the app write would start at the very end of the 4 MiB
                // flash, so the stub's range check fails and it exits with code 2 and prints its
                // message.
                string log = program.Run("Program App and Certificate (existing)", "COMfail", app: app, cert: cert, offset: "0x400000");
                Assert.Contains("reach past the 4MB flash", log);
                Assert.Contains("------ ERROR ------", log);
                Assert.Contains("ERROR DURING OPERATION", log);
                Assert.DoesNotContain("OPERATION COMPLETED", log);
                Assert.DoesNotContain("STEP 3", log);
                // All 0xFF means the erase step ran before the failing write, and the absence of
                // STEP 3 means nothing after the failure was started.
                Assert.All(program.Flash("COMfail"), b => Assert.Equal(0xFF, b));
            }
        }
    }
}
