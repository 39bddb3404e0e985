/*
 * Copies a directory tree by recreating every subdirectory under the destination, then copying
 * each file, mapping paths by text replacement.
 */
using System;
using System.IO;

namespace PriteTix
{
    public static class Extensions
    {
        /// <summary>
        /// When overwrite is false, File.Copy throws if a destination file already exists.
        /// </summary>
        public static DirectoryInfo CopyTo(this DirectoryInfo sourceDir, String destinationPath, bool overwrite = false)
        {
            // Target paths come from replacing this prefix: source C:\a with destination D:\b maps
            // C:\a\x\y.txt to D:\b\x\y.txt.
            var sourcePath = sourceDir.FullName;

            var destinationDir = new DirectoryInfo(destinationPath);
            // Subfolders are created before files are copied, so each copy's target folder already
            // exists.
            destinationDir.Create();

            // Get all directories and replicate them
            foreach (string dirPath in Directory.EnumerateDirectories(sourcePath, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));

            // Copy all the files
            foreach (string filePath in Directory.EnumerateFiles(sourcePath, "*",
                SearchOption.AllDirectories))
                File.Copy(filePath, filePath.Replace(sourcePath, destinationPath), overwrite);

            return destinationDir;
        }
    }
}
