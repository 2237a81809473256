/*
 * Applies one stored version of an application over its Program Files folder and then starts the
 * application again. It waits two seconds and reads three arguments: the app name, the version,
 * and a support file name or "none". It then builds paths under the Versions folder and stops if
 * any of them resolves outside that folder. Next it stops running processes with the app's name,
 * copies the version's files over the install folder, and may run a support file chosen by its
 * extension. Last, it launches the app's executable, and errors after the path check are printed
 * rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading; 

class Program
{
    static void Main(string[] args)
    {
        // The wait happens before the arguments are checked or any process or file is touched.
        Thread.Sleep(2000);

        // Any other argument count ends the program without printing anything.
        if (args.Length != 3)
        {
            return;
        }


        string appName = args[0];
        string appVersion = args[1];
        string supportFileName = args[2];


        // For example, app "App" and version "2.1" copy from ProgramFiles\App\Versions\2.1\Files
        // straight into ProgramFiles\App.
        string programFilesPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            appName
        );

        string sourcePath = Path.Combine(
            programFilesPath,
            "Versions",
            appVersion,
            "Files"
        );

        // The literal "none" means there is no support file, and an empty string marks that case
        // in every later check.
        string supportFilePath = supportFileName != "none"
            ? Path.Combine(programFilesPath, "Versions", appVersion, "UpdateSupport", supportFileName)
            : "";

        string versionsPath = Path.Combine(programFilesPath, "Versions");
        string supportPath = Path.Combine(versionsPath, appVersion, "UpdateSupport");

        // GetFullPath resolves ".." segments first, so a version or support name that climbs out
        // of Versions fails here, before any process is killed or file copied.
        if (!IsInsideFolder(sourcePath, versionsPath) ||
            (supportFilePath != "" && (!IsInsideFolder(supportPath, versionsPath) || !IsInsideFolder(supportFilePath, supportPath))))
        {
            Console.WriteLine("Error: invalid version or update support path.");
            return;
        }

        try
        {
            // Running instances are stopped first because the copy may overwrite their files.
            if(IsProcessRunning(appName)){
                KillProcess(appName);
            }
            // If the Files folder does not exist, nothing is copied and the app is still launched.
            CopyFilesRecursively(sourcePath, programFilesPath);

            if(supportFilePath != ""){
                // These suffix matches are case-sensitive. Any other extension runs nothing, and
                // the update still goes on to the launch.
                if (supportFileName.EndsWith(".exe"))
                {
                    RunExecutable(supportFilePath);
                }
                else if (supportFileName.EndsWith(".ps1"))
                {
                    RunPowerShellScript(supportFilePath);
                }
                else if (supportFileName.EndsWith(".bat"))
                {
                    RunBatchFile(supportFilePath);
                }
            }            

            Process.Start(Path.Combine(programFilesPath, appName + ".exe"));
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.ToString());
        }
    }

    /// <summary>
    /// Trailing separators are trimmed and exactly one is added back, so "C:\A\Versions2" is not
    /// counted as inside "C:\A\Versions". The base folder itself is not inside either, and case is
    /// ignored.
    /// </summary>
    private static bool IsInsideFolder(string path, string baseFolder)
    {
        string fullBase = Path.GetFullPath(baseFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProcessRunning(string processName)
    {
        return Process.GetProcessesByName(processName).Length > 0;
    }

    /// <summary>
    /// The program waits for each process to exit in turn, so copying starts only after all of them
    /// have ended.
    /// </summary>
    private static void KillProcess(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Existing destination files are overwritten, and files that exist only in the destination are
    /// kept. Subfolders are copied after the files of their parent folder.
    /// </summary>
    private static void CopyFilesRecursively(string sourcePath, string destinationPath)
    {
        DirectoryInfo source = new DirectoryInfo(sourcePath);

        if (!source.Exists)
            return;

        Directory.CreateDirectory(destinationPath);

        DirectoryInfo[] subDirs = source.GetDirectories();

        FileInfo[] files = source.GetFiles();
        foreach (FileInfo file in files)
        {
            string destinationFilePath = Path.Combine(destinationPath, file.Name);
            file.CopyTo(destinationFilePath, true);
        }

        foreach (DirectoryInfo subDir in subDirs)
        {
            string subDirDestination = Path.Combine(destinationPath, subDir.Name);
            CopyFilesRecursively(subDir.FullName, subDirDestination);
        }
    }
    /// <summary>
    /// This runs through the shell and blocks until the program exits. A missing file is skipped
    /// without any message.
    /// </summary>
    static void RunExecutable(string exePath)
    {
        if (File.Exists(exePath))
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true, // Use the shell to execute
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };

            using (Process process = Process.Start(processStartInfo))
            {
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// PowerShell starts without a profile and with execution policy bypassed. Its output and
    /// errors are printed only after it exits.
    /// </summary>
    static void RunPowerShellScript(string ps1Path)
    {
        if (File.Exists(ps1Path))
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1Path}\"", // Use -File for PS1
                UseShellExecute = false, // Keep the output redirection
                RedirectStandardOutput = true, // Capture the output
                RedirectStandardError = true, // Capture the errors,
                CreateNoWindow = true,
            };

            using (Process process = Process.Start(processStartInfo))
            {
                // Standard error is read in the background while standard output is read here, so
                // the child can't block on either full pipe while this process waits for it to exit.
                var errorRead = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorRead.Result;
                process.WaitForExit();

                if (!string.IsNullOrWhiteSpace(output))
                {
                    Console.WriteLine("Output:\n" + output);
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    Console.WriteLine("Error:\n" + error);
                }
            }
        }
        else
        {
            Console.WriteLine("File not exists: " + ps1Path);
        }
    }

    /// <summary>
    /// The batch file is started directly without the shell, so its output can be captured the same
    /// way as in the PowerShell runner.
    /// </summary>
    static void RunBatchFile(string batPath)
    {
        if (File.Exists(batPath))
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = false, // Keep the output redirection
                RedirectStandardOutput = true, // Capture the output
                RedirectStandardError = true, // Capture the errors,
                CreateNoWindow = true,
            };

            using (Process process = Process.Start(processStartInfo))
            {
                var errorRead = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorRead.Result;
                process.WaitForExit();

                if (!string.IsNullOrWhiteSpace(output))
                {
                    Console.WriteLine("Output:\n" + output);
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    Console.WriteLine("Error:\n" + error);
                }
            }
        }
        else
        {
            Console.WriteLine("File not exists: " + batPath);
        }
    }
}
