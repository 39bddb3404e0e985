/*
 * Finds a startup data file beside the running executable or one directory up, takes its first
 * line that mentions BRIROTECTax.exe, and splits that line into a quoted executable path and its
 * arguments. The folder holding that executable is copied into a fixed folder under the user's
 * temp path, and the copy is started from there with the same arguments. A missing data file, or
 * any failure while parsing or copying, ends in an error message box instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace PriteTix
{
    internal class Program
    {
        private const string UPDATE_DATA_FILE = "Update.dat";

        private static void Main(string[] args)
        {
            // Records each directory that is probed, so the not-found message can list them.
            var searchPath = new List<string>();
            var myDir = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            searchPath.Add(myDir.FullName);

            // Get my startup file
            var startupFile = myDir.GetFiles(UPDATE_DATA_FILE).FirstOrDefault();
            // The parent is checked only when the file is absent beside the executable; at a drive
            // root there is no parent, so only one directory is probed.
            if (startupFile == null) 
            { 
                var parentDir = myDir.Parent;
                if (parentDir != null)
                {
                    searchPath.Add(parentDir.FullName);
                    startupFile = parentDir.GetFiles(UPDATE_DATA_FILE).FirstOrDefault();
                }
            }
            if (startupFile != null)
            {
                var startSucceeded = false;
                string startExe = null;
                string startParams = null;
                string sourceDir = null;
                string tempDir = null;
                try
                {
                    // Parse the startup command file
                    var startExeCmd = File.ReadAllLines(startupFile.FullName)
                        .Where(line => line.IndexOf("BRIROTECTax.exe", StringComparison.OrdinalIgnoreCase) != -1)
                        .FirstOrDefault();

                    // When no line names the executable, startSucceeded stays false and the parse
                    // error box is shown.
                    if (!string.IsNullOrEmpty(startExeCmd))
                    {
                        // Replace %~dp0 with is the drive/path of the startupFile
                        var exeCmdFixed = startExeCmd.Replace("%~dp0", string.Format("{0}\\", startupFile.DirectoryName));

                        // Parse the fixed command into exe and parameters
                        int left = exeCmdFixed.IndexOf('\"', 0);
                        // For example, a data file in C:\App with the line
                        // "%~dp0Upd\BRIROTECTax.exe" /s becomes "C:\App\Upd\BRIROTECTax.exe" /s.
                        // That gives exePath C:\App\Upd\BRIROTECTax.exe, startParams "/s" and
                        // sourceDir C:\App\Upd. A line with no opening quote leaves startSucceeded
                        // false.
                        if (left != -1)
                        {
                            // Without a closing quote, right is -1 and Substring throws; the empty
                            // catch turns that into the parse error box.
                            int right = exeCmdFixed.IndexOf('\"', left + 1);
                            string exePath = exeCmdFixed.Substring(left + 1, right - (left + 1));
                            startParams = exeCmdFixed.Substring(right + 1).TrimStart();

                            // Construct the path to the Update Dir
                            sourceDir = Path.GetDirectoryName(exePath);
                            tempDir = Path.Combine(Path.GetTempPath(), "delete_me_BRIROTECTax_DALROFEN");
                            // The delete is recursive, so files from an earlier run do not sit
                            // beside the new copy.
                            if (Directory.Exists(tempDir))
                                Directory.Delete(tempDir, true); // Delete older temp dir
                            Directory.CreateDirectory(tempDir); // Create new temp dir

                            // Copy the Update Dir to the Temp Dir
                            var sdir = new DirectoryInfo(sourceDir);
                            if (sdir.Exists)
                            {
                                sdir.CopyTo(tempDir); // Copy update from source dir to temp dir

                                // The path points into the temp copy, so the executable runs from
                                // there and not from the source folder.
                                startExe = Path.Combine(tempDir, Path.GetFileName(exePath));
                                // An empty argument string also counts as failure, so a quoted
                                // path with nothing after it shows the error box.
                                if (!string.IsNullOrEmpty(startExe) && !string.IsNullOrEmpty(startParams))
                                {
                                    startSucceeded = true;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // nothing to do
                }

                // Start the updated file
                if (startSucceeded)
                {
                    // The launcher does not wait for the started process; Main returns right after
                    // this call.
                    Process.Start(new ProcessStartInfo(startExe, startParams) { WorkingDirectory = tempDir, UseShellExecute = true });
                }
                else
                {
                    const string CAPTION = "Installer Startup Error";
                    var sb = new StringBuilder();
                    sb.AppendFormat("Unable to read/parse installer start-up data file {0}", UPDATE_DATA_FILE).AppendLine();
                    sb.AppendLine().AppendLine("Please go to the website and download the latest installer");
                    MessageBox.Show(sb.ToString(), CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                const string CAPTION = "Installer Startup Error";
                var sb = new StringBuilder();
                sb.AppendFormat("Unable to locate installer start-up data file {0}", UPDATE_DATA_FILE).AppendLine();
                // Adds one line for each probed directory: the executable's own and, when it was
                // checked, its parent.
                foreach (string path in searchPath)
                {
                    sb.AppendFormat(" ==> file not found in [{0}]", path).AppendLine();
                }
                sb.AppendLine().AppendLine("Please go to the website and download the latest installer");
                MessageBox.Show(sb.ToString(), CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
