/*
 * Helpers for the launcher's network and window handling: whether the machine has a network
 * connection, whether the dashboard's host answers on its port, the default web browser, and the
 * native window calls that give dialogs their owner and bring another copy's window forward.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Launcher.Model
{
    public static class BrowserFunctions
    {
        /// <summary>
        /// How long PingHost waits for the dashboard's host to accept a connection.
        /// </summary>
        private const int PingTimeoutMilliseconds = 3000;

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// True when any network interface other than loopback or a tunnel is up.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Opens a TCP connection to the URL's host on its port (80 for http, 443 for https) and
        /// returns "Service Up" if it is accepted in time, otherwise "Service Down". A URL that is
        /// not absolute, or names no host, is down too.
        /// </summary>
        public static string PingHost(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host) && uri.Port > 0)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        if (client.ConnectAsync(uri.Host, uri.Port).Wait(PingTimeoutMilliseconds) && client.Connected)
                            return "Service Up";
                    }
                }
                catch (Exception)
                {
                }
            }
            return "Service Down";
        }

        /// <summary>
        /// The program id the user chose for http links, or else the command registered for the
        /// http protocol; an empty string when neither is set.
        /// </summary>
        public static string GetDefaultBrowser()
        {
            try
            {
                object progId = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "ProgId", null);
                if (progId != null)
                    return progId.ToString();

                object command = Registry.GetValue(@"HKEY_CLASSES_ROOT\http\shell\open\command", string.Empty, null);
                if (command != null)
                    return command.ToString();
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }
    }
}
