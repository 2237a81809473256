/*
 * Gathers host details for the agent into a SystemInfo: a device ID, the machine and user names,
 * the OS description and version, every unicast IP and one MAC address. The device ID is built
 * from Windows identifiers on the first call and saved to pc_id.txt in the app base directory.
 * Later calls read it back from that file, so it stays the same across runs unless the file is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Net;
using System.Windows.Forms;
using DeviceId;
using DeviceId.Windows;
using Microsoft.Win32;

namespace SelmeNix.Utils
{
    partial class Systems
    {
        /// <summary>
        /// Must match the native layout, whose szCSDVersion is 128 wide characters; RtlGetVersion
        /// reads dwOSVersionInfoSize to tell which struct version it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            /// <summary>
            /// The caller must set this to the marshalled struct size before calling RtlGetVersion.
            /// </summary>
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        /// <summary>
        /// Returns an NTSTATUS, where 0 means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);
        /// <summary>
        /// The file contents are returned as they are, with no trimming or checks, so editing
        /// pc_id.txt changes the reported ID.
        /// </summary>
        public static string GetPcId()
        {
            // Menentukan lokasi file pc_id.txt
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string fileName = System.IO.Path.Combine(baseDirectory, "pc_id.txt");

            // Cek apakah file pc_id.txt sudah ada
            if (System.IO.File.Exists(fileName))
            {
                // Baca isi file dan kembalikan sebagai string
                return System.IO.File.ReadAllText(fileName);
            }

            // Jika file tidak ada, buat ID perangkat baru
            var pcId = new DeviceIdBuilder()
                .OnWindows(windows => windows
                    .AddMachineGuid()
                    .AddWindowsDeviceId()
                    .AddWindowsProductId())
                .ToString();

            // Simpan ID perangkat ke dalam file pc_id.txt
            System.IO.File.WriteAllText(fileName, pcId);

            // Returns the same string just written to the file, so the first call and later calls
            // report the same ID.
            return pcId;
        }

        public static string GetOSName()
        {
            return RuntimeInformation.OSDescription;
        }

        public static string GetOSVersion()
        {
            OSVERSIONINFOEX osInfo = new OSVERSIONINFOEX();
            // Five ints (20 bytes) plus 128 UTF-16 characters (256 bytes) give 276.
            osInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            if (RtlGetVersion(ref osInfo) == 0)
            {
                // For example, major 10, minor 0 and build 19045 give "10.0.19045"; an empty
                // string means the call failed.
                return $"{osInfo.dwMajorVersion}.{osInfo.dwMinorVersion}.{osInfo.dwBuildNumber}";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Each call rereads the network state and pc_id.txt.
        /// </summary>
        public static SystemInfo GetSystemInfo()
        {
            var systemInfo = new SystemInfo
            {
                PCId = GetPcId(),
                PCName = Environment.MachineName,
                OSName = GetOSName(),
                OSVersion = GetOSVersion(),
                IPAddress = GetIPAddresses(),
                MACAddress = GetMACAddress(),
                LoggedInUser = Environment.UserName,
                Version = Const.version
            };
            return systemInfo;
        }

        /// <summary>
        /// Takes the first interface that is Up, in enumeration order, which may be a loopback or
        /// virtual adapter. PhysicalAddress.ToString gives bare hex such as "00155D010203", unlike
        /// the dashed fallback used when no interface is Up.
        /// </summary>
        public static string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in nics)
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
            return "00-00-00-00-00-00";
        }

        public static List<string> GetIPAddresses()
        {
            List<string> list = new List<string>();
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    list.Add(address.Address.ToString());
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Plain data holder filled by GetSystemInfo; IPAddress holds all addresses, while MACAddress
    /// holds only one.
    /// </summary>
    public class SystemInfo
    {
        public string PCId { get; set; }
        public string PCName { get; set; }
        public string OSName { get; set; }
        public string OSVersion { get; set; }
        public List<string> IPAddress { get; set; }
        public string MACAddress { get; set; }

        public string LoggedInUser { get; set; }
        public string Version { get; set; }
    }
}
