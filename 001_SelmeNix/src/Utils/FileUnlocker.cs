using System;
using System.Diagnostics;
using System.IO;

namespace SelmeNix.Utils
{
    /// <summary>
    /// Reads a file that a running program holds, and ends the programs started from a file so it
    /// can be moved.
    /// </summary>
    public static class FileUnlocker
    {
        public static byte[] ReadLockedFile(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Ends every process whose main module is the file. Processes whose module can't be read
        /// are skipped.
        /// </summary>
        public static void UnlockFile(string filePath)
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, filePath, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                        Logger.Log($"Process {process.ProcessName} {process.Id} ended to unlock {filePath}.");
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
