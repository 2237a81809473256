/*
 * Watches every ready fixed drive for files being created, growing or renamed, and deletes files
 * of risky types whose SHA-256 hash the cloud API does not report as clean. Watcher events go
 * through HandleFileEventAsync, which drops excluded system folders, partial downloads and
 * repeated events. ProcessFileAsync then filters by attributes and extension, waits until the file
 * can be opened exclusively, hashes it and checks the user and SaaS whitelists before calling
 * CheckFileSafetyAsync. LoadWhitelist should run before StartProcessChecking, because both
 * whitelists start empty and every hash not on them is sent to the API. Hashes found clean join
 * the user whitelist, so they are not submitted again.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Titanium.Web.Proxy.Network;
using SelmeNix.Services;
using SelmeNix.Utils;
using static SelmeNix.Services.ApiService;
using Path = System.IO.Path; // Importing Path class
using SelmeNix.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Size = System.Drawing.Size;

namespace SelmeNix.ViewModels
{
    public class DownloadCheckerModel : INotifyPropertyChanged
    {
        private string companyName;
        private readonly ApiService _apiService;
        /// <summary>
        /// Holds the hashes currently being submitted to the API. Any other event for a file with
        /// the same hash waits in ProcessFileAsync until the entry is removed. The bool value is
        /// never read.
        /// </summary>
        private ConcurrentDictionary<string, bool> _waitingDownloads;
        /// <summary>
        /// Holds folder prefixes, each ending in a backslash, under which events are ignored. The
        /// array is built once in the constructor from the system drive.
        /// </summary>
        private readonly string[] _systemExcludedPaths;

        /// <summary>
        /// The trailing backslash makes the StartsWith test in IsExcludedPath match only the folder
        /// itself and its contents. With "C:\" the first entry is "C:\Windows\", which does not
        /// match "C:\WindowsApps\x.exe".
        /// </summary>
        private string[] BuildSystemExcludedPaths(string sysDrive)
        {
            return
            [
                Path.Combine(sysDrive, "Windows") + @"\",
                Path.Combine(sysDrive, "WinSxS") + @"\",
                Path.Combine(sysDrive, "Program Files") + @"\",
                Path.Combine(sysDrive, "Program Files (x86)") + @"\",
                Path.Combine(sysDrive, "ProgramData") + @"\",

                Path.Combine(sysDrive, "$Recycle.Bin") + @"\",
                Path.Combine(sysDrive, "System Volume Information") + @"\",
                Path.Combine(sysDrive, "$WinREAgent") + @"\",
                Path.Combine(sysDrive, "Recovery") + @"\",
                Path.Combine(sysDrive, "PerfLogs") + @"\",
            ];
        }
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public string DownloadStatus
        {
            get { return _downloadStatus; }
            set
            {
                _downloadStatus = value;
                OnPropertyChanged(nameof(DownloadStatus));
            }
        }

        /// <summary>
        /// Holds one watcher per monitored drive root. OnWatcherError removes and replaces entries,
        /// and StopMonitoringAllDrives empties the list.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new();
        /// <summary>
        /// saasWhitelist is replaced on each successful LoadWhitelist. userWhitelist holds the
        /// locally stored hashes plus those the API finds clean during this session.
        /// </summary>
        private HashSet<string> saasWhitelist = new();
        private HashSet<string> userWhitelist = new();

        private string _downloadStatus;

        /// <summary>
        /// The set is case-insensitive, so "SETUP.EXE" matches ".exe". Path.GetExtension keeps the
        /// dot, matching the entries. Files with an extension not listed here are never hashed or
        /// submitted.
        /// </summary>
        private readonly HashSet<string> _allowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            // Executables & Scripts
            ".exe", ".dll", ".bat", ".cmd", ".com", ".msi", ".scr", ".cpl", ".ocx", ".sys", ".drv",

            // UEFI & Firmware (Security Threat)
            ".efi",

            // Scripts & Automation
            ".vbs", ".js", ".ps1", ".wsf", ".hta", ".sh", ".pl", ".py", ".rb", ".m",
            ".php", ".asp", ".jsp", ".lua", ".scf", ".reg", ".wsh", ".lnk",

            // Microsoft Office & Open Document Formats
            ".docm", ".xlsm", ".pptm", ".dotm", ".xltm", ".rtf", ".xlsb", ".ppsx", ".potm", // Office Macros
            ".odt", ".ods", ".odp", ".pub", ".one", // OpenDocument & Outlook OneNote

            // Compressed Archives (Malware often hidden here)
            ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2",
            ".iso", ".cab", ".vhd", ".nhdx", ".dmg", ".img",
            ".ace", ".xz", ".zst",

            // PDFs (Can contain hidden scripts)
            ".pdf",

            // Flash (Obsolete, but still risky)
            ".swf",

            // Torrent Files (Often used for malware distribution)
            ".torrent",

            //  Can contain malware or hidden executables.
            ".bin", ".dat", ".psf", ".xmf"
        };


        /// <summary>
        /// The license file is read and parsed here, so a missing or unreadable file throws from
        /// the constructor. The system drive is the root of the Windows folder, so "D:\Windows"
        /// gives "D:\" and exclusions such as "D:\Program Files\".
        /// </summary>
        public DownloadCheckerModel(string companyName, ApiService apiService)
        {

            var license = JsonConvert.DeserializeObject<LicenseDto>(File.ReadAllText(LicenseService.GetLicenseFilePath()));
            this._waitingDownloads = new ConcurrentDictionary<string, bool>();
            this.companyName = companyName;
            _apiService = apiService;
            string sysDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                      ?? Environment.GetEnvironmentVariable("SystemDrive") ?? "C:\\";
            _systemExcludedPaths = BuildSystemExcludedPaths(sysDrive);

        }
        /// <summary>
        /// Calls the whitelist service up to four times in all, one second apart, while it keeps
        /// returning null. The old SaaS contents are copied first so that hashes the cloud dropped
        /// can be found afterwards.
        /// </summary>
        public async Task LoadWhitelist()
        {
            var saasWhiteList_org = new HashSet<string>(saasWhitelist);
            var whitelist = await _apiService.GetWhitelistDataAsync("antivirus", 1000, "application");
            var sList = new StringBuilder();
            int repeatCount = 0;
            while (whitelist == null && repeatCount < 3)
            {
                repeatCount++;
                await Task.Delay(1000);
                whitelist = await _apiService.GetWhitelistDataAsync("antivirus", 1000, "application");
            }
            if (whitelist != null)
            {
                // Cleared only once the cloud has answered: a failed reload keeps the last list.
                saasWhitelist.Clear();
                foreach (var item in whitelist)
                {
                    if (item.Text_Data != null)
                    {
                        saasWhitelist.Add(item.Text_Data);
                        sList.Append($"{item.Text_Data};");
                    }
                }
                Logger.Log($"DownloadChecker SaasWhiteList: {sList}");
            }
            // Lists hashes present before the reload but absent now. It is empty when every fetch
            // failed, because the list was then left untouched. These hashes go to WhiteListFile
            // together with userWhitelist.
            var saasToBeDeleted = saasWhiteList_org.Except(saasWhitelist);
            WhiteListFile.LoadUserWhitelist_DeleteIfNeeded(userWhitelist, "antivirus", saasToBeDeleted);
        }
        /// <summary>
        /// Nothing is awaited here. The watchers are created on the calling thread, and their
        /// events arrive later on thread-pool threads.
        /// </summary>
        public async Task StartProcessChecking()
        {
            DownloadStatus = "Monitoring all drives...";
            StartMonitoringAllDrives();
            Logger.Log("Download checker started");
        }

        public void StopProcessChecking()
        {
            DownloadStatus = "Stopped monitoring all drives";
            StopMonitoringAllDrives();
            Logger.Log("Download checker stopped");
        }

        /// <summary>
        /// Only drives that are ready and fixed are watched, so removable, network and optical
        /// drives are skipped. A drive attached later is not picked up until monitoring starts
        /// again.
        /// </summary>
        private void StartMonitoringAllDrives()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                {
                    StartDriveMonitoring(drive.RootDirectory.FullName);
                }
            }
        }

        /// <summary>
        /// Each watcher stops raising events before it is disposed, and the list is then cleared so
        /// a later start begins empty.
        /// </summary>
        private void StopMonitoringAllDrives()
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();
        }

        /// <summary>
        /// The notify filter covers names and size, so creation, rename and each size change during
        /// a write all raise events. One download can raise many, and HandleFileEventAsync
        /// collapses them. The buffer is set to 64 KB so overflows are less likely; an overflow is
        /// reported through OnWatcherError.
        /// </summary>
        private void StartDriveMonitoring(string path)
        {
            var watcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size,
                Filter = "*.*",
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };

            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileCreated;
            watcher.Renamed += OnFileRenamed;
            watcher.Error += OnWatcherError;

            watcher.InternalBufferSize = 64 * 1024;

            _watchers.Add(watcher);
            Logger.Log($"Started monitoring drive: {path}");
        }

        /// <summary>
        /// Counts watcher errors per path and is never reset, so a drive that recovers keeps its
        /// earlier count.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _watcherFailures = new();

        /// <summary>
        /// Replaces a failed watcher after fail² × 5 seconds, capped at five minutes: 5 s, 20 s, 45
        /// s, 80 s and 125 s for failures one to five. The sixth error leaves that drive unwatched.
        /// Because the count persists, after a later restart a single error disables the drive
        /// again.
        /// </summary>
        private async void OnWatcherError(object sender, ErrorEventArgs e)
        {
            Logger.Log($"Watcher error: {e.GetException()}");

            if (sender is not FileSystemWatcher badWatcher)
                return;

            var path = badWatcher.Path;

            // dispose the broken watcher
            badWatcher.EnableRaisingEvents = false;
            badWatcher.Dispose();
            _watchers.Remove(badWatcher);

            var fail = _watcherFailures.AddOrUpdate(path, 1, (_, v) => v + 1);

            // stop retrying forever
            if (fail > 5)
            {
                Logger.Log($"Watcher disabled (degraded mode): {path}");
                return;
            }

            // exponential backoff
            var delayMs = Math.Min(5 * 60_000, fail * fail * 5_000);
            await Task.Delay(delayMs);

            StartDriveMonitoring(path);
        }


        /// <summary>
        /// Maps each path to the time of its last accepted event. It is static, so all instances
        /// share it. HandleFileEventAsync removes each entry after its wait.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _recentlyProcessedFiles = new();

        /// <summary>
        /// All three event kinds share one path. A rename is handled under its new name only.
        /// </summary>
        private async void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            await HandleFileEventAsync(e.FullPath);
        }

        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            await HandleFileEventAsync(e.FullPath);
        }

        private async void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            await HandleFileEventAsync(e.FullPath);
        }

        /// <summary>
        /// A case-insensitive prefix test: "C:\Program Files\App\x.exe" is excluded, but
        /// "C:\Users\me\Downloads\x.exe" is not.
        /// </summary>
        private bool IsExcludedPath(string fullPath)
        {
            foreach (var p in _systemExcludedPaths)
            {
                if (fullPath.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Drops an event for a path seen less than 500 ms earlier, then waits 500 ms so a burst of
        /// events settles. Example: Created at 0 ms and Changed at 200 ms means the second event is
        /// dropped. A further Changed at 700 ms finds no entry, so that path is processed again.
        /// </summary>
        private async Task HandleFileEventAsync(string filePath)
        {

            if (IsExcludedPath(filePath)) return;            
            if (IsTemporaryFile(filePath))return;
            
            // skip if already seen recently
            if (_recentlyProcessedFiles.TryGetValue(filePath, out var lastTime))
            {
                if ((DateTime.Now - lastTime).TotalMilliseconds < 500) return;                
            }
            var seenAt = DateTime.Now;
            _recentlyProcessedFiles[filePath] = seenAt;


            await Task.Delay(500);
            // Past those 500 ms the entry skips nothing more, so it goes unless a later event set it.
            _recentlyProcessedFiles.TryRemove(new KeyValuePair<string, DateTime>(filePath, seenAt));
            // A file deleted or renamed away during the wait is skipped here.
            if (!File.Exists(filePath)) return;

             await ProcessFileAsync(filePath);
        }

        /// <summary>
        /// The test matches substrings of the extension, so ".tmp", ".crdownload" and ".part" count
        /// as temporary, and so do ".partial" and ".tmp2".
        /// </summary>
        private static bool IsTemporaryFile(string filePath)
        {
            // Only the extension tells a download in progress: a folder or name may hold these too.
            string extension = Path.GetExtension(filePath);
            return extension.Contains("tmp", StringComparison.OrdinalIgnoreCase) ||
                   extension.Contains("crdownload", StringComparison.OrdinalIgnoreCase) ||
                   extension.Contains("part", StringComparison.OrdinalIgnoreCase);

        }

        /// <summary>
        /// Polls every 500 ms. With the default 10000 ms it tries 20 times, the last at 9500 ms,
        /// and then returns false.
        /// </summary>
        private async Task<bool> WaitForFileDownloadAsync(string filePath, int maxWaitTime = 10000)
        {
            int waitedTime = 0;

            while (waitedTime < maxWaitTime)
            {
                if (CanAccessFile(filePath))
                {
                    Logger.Log($"Bravo! Can access file: {filePath}");
                    return true;
                }

                await Task.Delay(500);
                waitedTime += 500;
            }

            Logger.Log($"Timeout waiting for file: {filePath}");
            return false;
        }

        /// <summary>
        /// The cheap checks on existence, hidden or system attributes and extension come first, so
        /// most events never open or hash the file.
        /// </summary>
        private async Task ProcessFileAsync(string filePath)
        {
            try
            {

                if (!File.Exists(filePath)) return;

                FileAttributes attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden ||
                    (attributes & FileAttributes.System) == FileAttributes.System)
                    return;


                string extension = Path.GetExtension(filePath);
                if (!_allowedExtensions.Contains(extension)) return;


                if (!await WaitForFileDownloadAsync(filePath))
                {
                    Logger.Log($"File {filePath} is still locked after waiting. Skipping.");
                    return;
                }

                string fileHash = await CalculateHashAsync(filePath);
                // Waits while another event with the same hash is being submitted. The whitelist
                // checks that follow then see that event's result, so a second copy already found
                // clean is not submitted again.
                while (_waitingDownloads.ContainsKey(fileHash))
                {
                    await Task.Delay(100);
                }
                Logger.Log($"Hash for file {filePath}: {fileHash}");

                if (userWhitelist.Contains(fileHash))
                {
                    Logger.Log($"{fileHash}: {filePath} is in user white list");
                    return;
                }
                else if (saasWhitelist.Contains(fileHash))
                {
                    Logger.Log($"{fileHash}: {filePath} is in saas white list");
                    return;
                }

                // Avoid submitting multiple times for the same file hash
                _waitingDownloads.TryAdd(fileHash, true);

                bool isSafe = await CheckFileSafetyAsync(filePath, fileHash);

                _waitingDownloads.TryRemove(fileHash, out _);

                // Deletion happens only when CheckFileSafetyAsync returns false.
                if (isSafe) 
                    return;

                File.Delete(filePath);
                Logger.Log($"Deleted {filePath}");
                TrayNotification.Show("File Deleted", $"The file {Path.GetFileName(filePath)} was deleted due to safety concerns.");
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Log($"Function: DownloadCheckerModel.ProcessFileAsync (UnauthorizedAccessException) - Error: {e}");
            }
            catch (IOException e)
            {
                Logger.Log($"Function: DownloadCheckerModel.ProcessFileAsync (IOException) - Error: {e}");
            }
            catch (Exception e)
            {
                Logger.Log($"Function: DownloadCheckerModel.ProcessFileAsync - Error: {e}");
            }
        }

        /// <summary>
        /// Returns true only when the file opens for reading with no sharing. The stream is closed
        /// again at once.
        /// </summary>
        private static bool CanAccessFile(string filePath)
        {
            try
            {
                // Sharing nothing, the open fails while a browser still has the file open to write it.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // We don't actually need to read the file, just need to check we can open it.
                    return true;
                }
            }
            catch (IOException)
            {
                // File is still being downloaded or locked.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // No permission.
                return false;
            }
        }

        /// <summary>
        /// Returns the SHA-256 as lowercase hex, 64 characters long; a byte 0x0A becomes "0a". Both
        /// whitelists and the API use this form.
        /// </summary>
        private static async Task<string> CalculateHashAsync(string filePath)
        {
            using (var sha256 = SHA256.Create())
            {
                using (var fileStream = File.OpenRead(filePath))
                {
                    var hash = await sha256.ComputeHashAsync(fileStream);
                    var sb = new StringBuilder();
                    foreach (var b in hash)
                        sb.AppendFormat("{0:x2}", b);
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Sends the hash with the path and system information. The file is clean only when the
        /// message is exactly "No malware detected", and any other message leads to deletion. A
        /// null result counts as safe, so the file is kept but is not whitelisted.
        /// </summary>
        private async Task<bool> CheckFileSafetyAsync(string filePath, string fileHash)
        {
            var systemInfo = Systems.GetSystemInfo();
            var parameters = new
            {
                filePath,
                systemInfo
            };
            var result = await _apiService.PostVirusSha256(fileHash, parameters);

            if (result != null)
            {
                bool isSafe = result.message == "No malware detected";
                if (isSafe)
                {
                    WhiteListFile.SaveItemToUserWhitelist(fileHash, "antivirus");
                    userWhitelist.Add(fileHash);
                }
                return isSafe;
            }
            return true;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
