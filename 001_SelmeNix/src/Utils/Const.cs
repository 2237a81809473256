/*
 * Reads the running assembly's file version and product name once, then builds the install folder
 * path that the blacklist files use from them.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace SelmeNix.Utils;

public static class Const
{
    public static string version;
    public static string programName;
    public static string installPath;
    public static SystemInfo sysInfo;

    static Const()
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        version = info.FileVersion;
        programName = info.ProductName;
        // This is the Program Files folder joined with the product name.
        installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\" + programName;
        sysInfo = Systems.GetSystemInfo();
    }
    
}
