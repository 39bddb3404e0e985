/*
 * Stand-in for the maker's Iris.IfxLite library, which is not available: lists the machine's real
 * drives. A network drive is not local, and its UNC alias is the share it is mounted from (on
 * Linux, the mount's source in /proc/mounts); other drives have no alias.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Iris.IfxLite.DiskDriveInfo
{
    public interface IDriveInfo
    {
        string RootDirectory { get; }
        bool IsLocal { get; }
        DriveType DriveType { get; }
        bool HasUncAlias { get; }
        string UncAlias { get; }
    }

    public static class DiskDriveHelperFactory
    {
        public static readonly DiskDriveHelper Helper = new DiskDriveHelper();
    }

    public class DiskDriveHelper
    {
        public readonly DiskDriveInfoReader Info = new DiskDriveInfoReader();
    }

    public class DiskDriveInfoReader
    {
        public IDriveInfo[] GetDrives()
        {
            Dictionary<string, string> mountSources = ReadMountSources();
            return DriveInfo.GetDrives().Select(drive =>
            {
                string root = drive.RootDirectory.FullName;
                string source;
                bool network = drive.DriveType == DriveType.Network;
                return (IDriveInfo)new LocalDriveInfo(root, drive.DriveType,
                    network && mountSources.TryGetValue(root, out source) ? source : null);
            }).ToArray();
        }

        private static Dictionary<string, string> ReadMountSources()
        {
            Dictionary<string, string> sources = new Dictionary<string, string>();
            if (File.Exists("/proc/mounts"))
            {
                foreach (string line in File.ReadAllLines("/proc/mounts"))
                {
                    string[] fields = line.Split(' ');
                    if (fields.Length > 1)
                        sources[fields[1].Replace("\\040", " ")] = fields[0].Replace("\\040", " ");
                }
            }
            return sources;
        }
    }

    internal class LocalDriveInfo : IDriveInfo
    {
        public LocalDriveInfo(string rootDirectory, DriveType driveType, string uncAlias)
        {
            RootDirectory = rootDirectory;
            DriveType = driveType;
            UncAlias = uncAlias;
        }

        public string RootDirectory { get; private set; }
        public DriveType DriveType { get; private set; }
        public string UncAlias { get; private set; }
        public bool IsLocal { get { return DriveType != DriveType.Network; } }
        public bool HasUncAlias { get { return !string.IsNullOrEmpty(UncAlias); } }
    }
}
