/*
 * Helpers for the console-program tests. They find each program's build output by climbing from
 * this test assembly's folder to the solution folder, make a unique temp folder per call, and run
 * an executable with its standard output captured and, if asked, its temp folder redirected.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests change the working directory and start programs that share the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroSuite.Tests
{
    /// <summary>
    /// Finds a program's build output beside this test assembly's (same configuration) and runs it
    /// as a process, as its users do.
    /// </summary>
    internal static class ProgramRunner
    {
        /// <summary>
        /// The test folder is read as bin/configuration/leaf: its parent gives the configuration,
        /// and its own name is reused. For example, .../bin/Release/x maps to
        /// projectFolder/bin/Release/x under the solution root.
        /// </summary>
        public static string OutputFolder(string projectFolder)
        {
            DirectoryInfo testOutput = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string configuration = testOutput.Parent.Name;
            DirectoryInfo root = testOutput;
            while (!File.Exists(Path.Combine(root.FullName, "BriroSuite.sln")))
                root = root.Parent;
            return Path.Combine(root.FullName, projectFolder, "bin", configuration, testOutput.Name);
        }

        public static int Run(string exePath, string arguments, string workingFolder, out string output, string tempFolder = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(exePath, arguments)
            {
                WorkingDirectory = workingFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Asks Mono to map Windows-style paths (backslashes, letter case) for the child
            // process.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (tempFolder != null)
            {
                // All three variables are set, since different runtimes and platforms read
                // different ones to find the temp folder.
                start.EnvironmentVariables["TMPDIR"] = tempFolder;
                start.EnvironmentVariables["TMP"] = tempFolder;
                start.EnvironmentVariables["TEMP"] = tempFolder;
            }
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot stall; the exit is then awaited for at most 60 seconds.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), exePath + " did not finish");
                return process.ExitCode;
            }
        }

        public static string NewTempFolder()
        {
            // The "N" format gives 32 hex digits without dashes. Folders are made under a shared
            // BriroSuiteTests folder and are not deleted afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "BriroSuiteTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
