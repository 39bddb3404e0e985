/*
 * Runs three console programs as separate processes through ProgramRunner and judges them only by
 * their exit code, their console output and the files they leave behind. The BriroRio tests check
 * an XML drive list that replaces an existing file, and a failed run when the output folder does
 * not exist. The PriteTix test builds a small install folder holding a batch-style Update.dat and
 * a stub installer, points the temp folder into the test folder, and checks where and how the
 * installer was started. The backup-utility tests check the zip contents, the error log and the
 * syntax message for bad arguments.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BriroSuite.Tests
{
    public class BriroRioTests
    {
        [Fact]
        public void WritesDriveListReplacingOlderFile()
        {
            string folder = ProgramRunner.NewTempFolder();
            string outFile = Path.Combine(folder, "drives.xml");
            File.WriteAllText(outFile, "old content");
            string exe = Path.Combine(ProgramRunner.OutputFolder("BriroRio"), "BriroRio.exe");

            string output;
            // The output path is wrapped in quotes inside the -outfile= argument, so a temp path
            // containing spaces still arrives as one value; 0 is the success code.
            Assert.Equal(0, ProgramRunner.Run(exe, "-outfile=\"" + outFile + "\"", folder, out output));

            XDocument doc = XDocument.Load(outFile);
            Assert.NotNull(doc.Root.Attribute("timestamp"));
            // Single throws unless exactly one drive has root "/", so this test expects a
            // Unix-like host whose root filesystem is listed as a Fixed, local drive.
            XElement root = doc.Root.Elements("drive").Single(d => (string)d.Attribute("root_dir") == "/");
            Assert.Equal("Fixed", (string)root.Attribute("type"));
            Assert.Equal("true", (string)root.Attribute("is_local"));
        }

        [Fact]
        public void UnwritableOutputFileFailsTheRun()
        {
            string folder = ProgramRunner.NewTempFolder();
            // The "missing" folder is never created, so the write must fail; the run is then
            // expected to exit with 1 and to leave no file.
            string outFile = Path.Combine(folder, "missing", "drives.xml");
            string exe = Path.Combine(ProgramRunner.OutputFolder("BriroRio"), "BriroRio.exe");

            string output;
            Assert.Equal(1, ProgramRunner.Run(exe, "-outfile=\"" + outFile + "\"", folder, out output));
            Assert.False(File.Exists(outFile));
        }
    }

    public class PriteTixTests
    {
        [Fact]
        public void StartsUpdatedInstallerFromTempCopyWithItsParameters()
        {
            string folder = ProgramRunner.NewTempFolder();
            string temp = Directory.CreateDirectory(Path.Combine(folder, "temp")).FullName;
            string installFolder = Directory.CreateDirectory(Path.Combine(folder, "install")).FullName;
            Directory.CreateDirectory(Path.Combine(installFolder, "Update"));
            // PriteTix is run from its copy in the install folder, so the Update.dat and Update
            // folder beside it are the ones it finds.
            File.Copy(Path.Combine(ProgramRunner.OutputFolder("PriteTix"), "PriteTix.exe"), Path.Combine(installFolder, "PriteTix.exe"));
            File.Copy(Path.Combine(ProgramRunner.OutputFolder("stubs/BRIROTECTax"), "BRIROTECTax.exe"), Path.Combine(installFolder, "Update", "BRIROTECTax.exe"));
            // The script calls Update\BRIROTECTax.exe relative to its own folder (%~dp0) with
            // /update /quiet; those two switches are what the stub installer is expected to echo
            // back.
            File.WriteAllText(Path.Combine(installFolder, "Update.dat"), "@echo off\r\n\"%~dp0Update\\BRIROTECTax.exe\" /update /quiet\r\n");

            string output;
            // Passing temp as the temp folder sets TMPDIR, TMP and TEMP for the child, which makes
            // the copy's location below predictable.
            Assert.Equal(0, ProgramRunner.Run(Path.Combine(installFolder, "PriteTix.exe"), "", folder, out output, temp));

            // The installer is expected to have been copied into this folder under temp and
            // started from there, with that folder as its working folder.
            string copy = Path.Combine(temp, "delete_me_BRIROTECTax_DALROFEN");
            Assert.True(File.Exists(Path.Combine(copy, "BRIROTECTax.exe")));
            Assert.Contains("BRIROTECTax arguments: /update /quiet", output);
            Assert.Contains("BRIROTECTax working folder: " + copy, output);
        }
    }

    public class BackupUtilityTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own temp
        /// folder from these initialisers.
        /// </summary>
        private readonly string _exeFolder = ProgramRunner.OutputFolder("BRIROTECBackupUtility");
        private readonly string _folder = ProgramRunner.NewTempFolder();

        private int RunBackup(string arguments, out string output)
        {
            // The utility runs with its own output folder as working folder.
            return ProgramRunner.Run(Path.Combine(_exeFolder, "BRIROTECBackupUtility.exe"), arguments, _exeFolder, out output);
        }

        [Fact]
        public void ZipsSelectedFilesFolderTreeAndInfoLog()
        {
            // Only Platform.mdb and the Licences tree are expected in the zip; notes.txt is
            // written to show that files outside the selection are left out.
            string data = Path.Combine(_folder, "data");
            Directory.CreateDirectory(Path.Combine(data, "Licences", "2024"));
            File.WriteAllText(Path.Combine(data, "Platform.mdb"), "db");
            File.WriteAllText(Path.Combine(data, "notes.txt"), "not selected");
            File.WriteAllText(Path.Combine(data, "Licences", "2024", "key.lic"), "lic");
            // The "out" folder does not exist yet, so a passing test shows the utility creates the
            // backup's folder.
            string zipPath = Path.Combine(_folder, "out", "backup.zip");

            string output;
            int exitCode = RunBackup(string.Format("-InstallerName=Platform -DataFolder=\"{0}\" -BackupPath=\"{1}\" -ErrorlogPath=\"{2}\" -InfologPath=\"{3}\"",
                data, zipPath, Path.Combine(_folder, "logs", "error.log"), Path.Combine(_folder, "logs", "info.log")), out output);

            Assert.Equal(0, exitCode);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                string[] entries = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("Platform.mdb", entries);
                Assert.Contains("Licences/2024/key.lic", entries);
                // The info log given by -InfologPath is expected as a top-level entry of the zip.
                Assert.Contains("info.log", entries);
                Assert.DoesNotContain("notes.txt", entries);
            }
        }

        [Fact]
        public void MissingArgumentFailsAndIsNamedInErrorLog()
        {
            string errorLog = Path.Combine(_folder, "error.log");
            string output;
            // -DataFolder is left out on purpose; the failure is expected in the error log, and no
            // zip may be written.
            int exitCode = RunBackup(string.Format("-InstallerName=CT -BackupPath=\"{0}\" -ErrorlogPath=\"{1}\" -InfologPath=\"{2}\"",
                Path.Combine(_folder, "b.zip"), errorLog, Path.Combine(_folder, "info.log")), out output);

            Assert.Equal(1, exitCode);
            Assert.Contains("'DataFolder' argument missing", File.ReadAllText(errorLog));
            Assert.False(File.Exists(Path.Combine(_folder, "b.zip")));
        }

        [Fact]
        public void UnknownInstallerNameFailsWithSyntax()
        {
            string output;
            // "Payroll" is not an accepted installer name; this error and the syntax help are
            // expected on standard output rather than in the error log.
            int exitCode = RunBackup(string.Format("-InstallerName=Payroll -DataFolder=\"{0}\" -BackupPath=\"{1}\" -ErrorlogPath=\"{2}\" -InfologPath=\"{3}\"",
                _folder, Path.Combine(_folder, "b.zip"), Path.Combine(_folder, "error.log"), Path.Combine(_folder, "info.log")), out output);

            Assert.Equal(1, exitCode);
            Assert.Contains("Invalid 'InstallerName' argument [Payroll]", output);
            Assert.Contains("Syntax:", output);
        }
    }
}
