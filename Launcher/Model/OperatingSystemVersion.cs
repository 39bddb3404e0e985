/*
 * Tells whether the Windows XP warning is switched on in the launcher's App.config and whether
 * the machine runs Windows XP.
 */
using System;
using System.Configuration;

namespace Launcher.Model
{
    public static class OperatingSystemVersion
    {
        /// <summary>
        /// The DisplayXPWarningMessage app setting; a missing or unreadable value gives false.
        /// </summary>
        public static bool DisplayXPWarningMessage()
        {
            bool display;
            return bool.TryParse(ConfigurationManager.AppSettings["DisplayXPWarningMessage"], out display) && display;
        }

        /// <summary>
        /// Windows XP is Windows NT 5.1, and 5.2 for its 64-bit edition.
        /// </summary>
        public static bool IsRunningXP()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor >= 1;
        }
    }
}
