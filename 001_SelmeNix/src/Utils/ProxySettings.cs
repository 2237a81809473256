/*
 * Points the current user's WinINet proxy settings at a local endpoint, either a fixed proxy
 * server or a PAC file. It writes the values under the Internet Settings registry key and then
 * tells WinINet to reload them. The proxy port is read from Proxy.txt in the install folder and
 * falls back to 8080. A static 5-second timer can keep the PAC URL pinned: each tick compares
 * AutoConfigURL with the expected local PAC address and writes it back if it differs.
 * StartWatching and StopWatching share that one timer field.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Timers;

namespace SelmeNix.Utils
{
    class ProxySettings
    {
        /// <summary>
        /// Used here only to signal changes, always with a null handle and no buffer.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Set by StartWatching and released and nulled by StopWatching, so null means no watcher
        /// is running.
        /// </summary>
        private static System.Timers.Timer _watchTimer;
        private const string ExpectedPACUrl = "http://localhost:9000/proxy.pac";
        private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Option codes for InternetSetOption: 39 reports that settings changed and 37 makes
        /// WinINet reread them.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
        /// <summary>
        /// Opens the key writable. Enabling sets ProxyEnable to 1 and ProxyServer to the host:port
        /// given; disabling sets ProxyEnable to 0 and clears ProxyServer. Throws
        /// InvalidOperationException if the key can't be opened.
        /// </summary>
        public static void SetProxy(bool enable, string proxyAddress = "localhost:8080")
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                if (key != null)
                {
                    if (enable)
                    {
                        key.SetValue("ProxyEnable", 1);
                        key.SetValue("ProxyServer", proxyAddress); // Proxy address (e.g., localhost:8080)
                    }
                    else
                    {
                        key.SetValue("ProxyEnable", 0);
                        key.SetValue("ProxyServer", "");
                    }

                    // Notify the system that proxy settings have changed
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    // Without these two calls, WinINet clients that are already running may keep
                    // using the old settings.
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
                else
                {
                    throw new InvalidOperationException("Unable to access Internet Settings in the registry.");
                }
            }
        }

        /// <summary>
        /// Enables or disables a PAC-based proxy
        /// </summary>
        /// <param name="enable">True to enable, false to disable</param>
        /// <param name="proxyAddress">Optional: URL of the PAC file</param>
        public static void SetProxyPac(bool enable, string proxyAddress = "http://localhost:9000/proxy.pac")
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                if (key != null)
                {
                    if (enable)
                    {
                        key.SetValue("AutoConfigURL", proxyAddress); // URL of the PAC file
                        key.SetValue("ProxyEnable", 0); // Disable manual proxy settings
                    }
                    else
                    {
                        // Disabling clears only the PAC URL and leaves ProxyEnable as it was.
                        key.SetValue("AutoConfigURL", ""); // Remove the PAC file URL
                    }

                    // Notify the system that proxy settings have changed
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
                else
                {
                    throw new InvalidOperationException("Unable to access Internet Settings in the registry.");
                }
            }
        }

        /// <summary>
        /// Returns the first line of Proxy.txt that parses as an int and skips blank or non-numeric
        /// lines. For example, the lines "", "abc" and "8888" give 8888, and an empty file gives
        /// 8080. No range check is made.
        /// </summary>
        public static int ReadProxyPort()
        {
            string filePath = GetUserProxyPortFilePath();
            if (File.Exists(filePath))
            {
                string[] users = File.ReadAllLines(filePath);
                foreach (var user in users)
                {
                    if (int.TryParse(user, out int result))
                    {
                        return result;
                    }
                }
            }
            return 8080;
        }

        public static string GetUserProxyPortFilePath()
        {
            // Creating an empty file here means callers always get a path that exists, so
            // ReadProxyPort falls through to 8080 on a first run.
            string filePath = Path.Combine(Const.installPath, "Proxy.txt");
            if (!File.Exists(filePath))
            {
                File.Create(filePath).Close();
            }
            return filePath;
        }

        public static void StartWatching()
        {
            // Each call builds a new timer and stores it in the shared field.
            _watchTimer = new System.Timers.Timer(5000); // Check every 5 seconds
            _watchTimer.Elapsed += CheckPAC;
            _watchTimer.AutoReset = true;
            _watchTimer.Enabled = true;
            Console.WriteLine("PAC watcher started.");
        }

        public static void StopWatching()
        {
            if (_watchTimer != null)
            {
                _watchTimer.Stop();
                _watchTimer.Dispose();
                _watchTimer = null;
                Console.WriteLine("PAC watcher stopped.");
            }
        }

        private static void CheckPAC(object sender, ElapsedEventArgs e)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                if (key == null) return;

                string currentPacUrl = key.GetValue("AutoConfigURL")?.ToString() ?? "";

                // Check if PAC URL changed
                if (!currentPacUrl.Equals(ExpectedPACUrl, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("PAC URL was changed. Restoring...");
                    key.SetValue("AutoConfigURL", ExpectedPACUrl);
                    // Restoring also turns off the manual proxy, the same as SetProxyPac(true).
                    key.SetValue("ProxyEnable", 0);

                    // Notify system of change
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
            }
        }
    }
}
