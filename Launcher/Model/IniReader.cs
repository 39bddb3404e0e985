/*
 * Reads values from an ini file such as BRIROTEC.ini, the way the Windows profile functions do:
 * sections and keys match without regard to case, the first match is used, white space around
 * keys and values is dropped, and a missing file, section or key gives an empty string.
 */
using System;
using System.IO;

namespace Launcher.Model
{
    public class IniReader
    {
        private readonly string _path;

        public IniReader(string path)
        {
            _path = path;
        }

        public string ReadString(string section, string key)
        {
            if (!File.Exists(_path))
                return string.Empty;

            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && !line.StartsWith(";"))
                {
                    int equals = line.IndexOf('=');
                    if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(equals + 1).Trim();
                }
            }
            return string.Empty;
        }
    }
}
