using System;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.Win32;

namespace SelmeNix.Utils
{
    /// <summary>
    /// Static helpers over the current user's WinINet proxy values in the Internet Settings
    /// registry key. Each setter throws InvalidOperationException when that key cannot be opened
    /// for writing.
    /// </summary>
    internal class ProxySettings
    {
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// WinINet option codes passed to InternetSetOption so running programs pick up registry
        /// edits without restarting.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        private static System.Timers.Timer? _watchTimer;
        /// <summary>
        /// The URL the watcher compares against and restores, so it must match what SetProxyPac
        /// writes when enabling.
        /// </summary>
        private const string ExpectedPACUrl = "http://localhost:9000/proxy.pac";
        private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Enabling writes ProxyEnable=1 and the given host:port. Disabling writes 0 and an empty
        /// server rather than deleting the values.
        /// </summary>
        public static void SetProxy(bool enable, string proxyAddress = "localhost:8080")
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                if (key != null)
                {
                    if (enable)
                    {
                        key.SetValue("ProxyEnable", 1);
                        key.SetValue("ProxyServer", proxyAddress);
                    }
                    else
                    {
                        key.SetValue("ProxyEnable", 0);
                        key.SetValue("ProxyServer", "");
                    }

                    // Notify the system of changes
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
        /// Enabling sets the PAC URL and switches off the manual proxy so the two cannot both
        /// apply. Disabling only blanks AutoConfigURL and leaves ProxyEnable as it was.
        /// </summary>
        public static void SetProxyPac(bool enable, string proxyAddress = "http://localhost:9000/proxy.pac")
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                if (key != null)
                {
                    if (enable)
                    {
                        key.SetValue("AutoConfigURL", proxyAddress); // Set PAC file URL
                        key.SetValue("ProxyEnable", 0);          // Disable manual proxy
                    }
                    else
                    {
                        key.SetValue("AutoConfigURL", ""); // Remove PAC file URL
                    }

                    // Notify the system of changes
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
        /// Each call creates a new timer without stopping an earlier one, so call StopWatching
        /// first if watching may already be running.
        /// </summary>
        public static void StartWatching()
        {
            // Interval is in milliseconds: 5000 means a check every 5 seconds. Elapsed runs on a
            // thread-pool thread, not the UI thread.
            _watchTimer = new System.Timers.Timer(5000); // Check every 5 seconds
            _watchTimer.Elapsed += CheckPAC;
            _watchTimer.AutoReset = true;
            _watchTimer.Enabled = true;
            Console.WriteLine("PAC watcher started.");
        }

        /// <summary>
        /// Safe to call when not watching. Clearing the field lets StartWatching run again
        /// afterwards.
        /// </summary>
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

        /// <summary>
        /// A missing key is silently ignored. A missing or empty AutoConfigURL reads as "" and so
        /// counts as changed.
        /// </summary>
        private static void CheckPAC(object? sender, ElapsedEventArgs? e)
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                if (key == null)
                {
                    return;
                }

                string currentUrl = key.GetValue("AutoConfigURL")?.ToString() ?? "";
                // The comparison ignores case, so a URL differing only in letter case is left in
                // place.
                if (!currentUrl.Equals(ExpectedPACUrl, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("PAC URL was changed. Restoring...");
                    key.SetValue("AutoConfigURL", ExpectedPACUrl);
                    // Forces the manual proxy off again, matching SetProxyPac's enabled state.
                    key.SetValue("ProxyEnable", 0);

                    // Notify the system of changes
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
            }
        }
    }

}
