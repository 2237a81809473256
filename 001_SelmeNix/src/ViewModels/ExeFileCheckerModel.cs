/*
 * Watches new processes through WMI start-trace events and sorts each by process name into one of
 * three groups: EXCEL.EXE or WINWORD.EXE, a fixed set of installer and script names, or names with
 * an executable or script extension. Each group runs the same pipeline: resolve the image path,
 * skip four path prefixes and files over 500 MB, suspend the process, SHA-256 hash the file, and
 * test the hash against the whitelists, then the blacklists, then the backend. Benign files are
 * resumed and remembered in the user whitelist. Malicious ones are unlocked and moved into a
 * BlockedFiles folder. LoadWhitelist and LoadBlacklist fill the cloud sets that the checks read,
 * so they belong before StartProcessChecking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using SelmeNix.Models;
using SelmeNix.Services;
using SelmeNix.Utils;
using SelmeNix.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using static SelmeNix.Services.ApiService;

namespace SelmeNix.ViewModels
{
    /// <summary>
    /// Instance state is the four hash sets, the watcher and the waiting map. The rate-limit fields
    /// are static, so every instance shares one request budget and one semaphore.
    /// </summary>
    public class ExeFileCheckerModel : INotifyPropertyChanged
    {
        private string companyName;
        /// <summary>
        /// 500 * 1024 * 1024 = 524,288,000 bytes, which still fits in int arithmetic. Only files
        /// strictly larger are skipped, so a file of exactly this size is still checked.
        /// </summary>
        private const long FileSizeLimit = 500 * 1024 * 1024; // 500MB limit in bytes
        /// <summary>
        /// One slot, so concurrent RateLimitRequests callers pass one at a time, including while
        /// one of them sleeps out the rest of a minute.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Counts backend requests since the last reset. RateLimitRequests sets it back to 0 on the
        /// 60th.
        /// </summary>
        private static int currentRequestCount = 0;
        private static readonly int maxRequestsPerMinute = 60;
        /// <summary>
        /// Earliest time the call that completes a batch may proceed. It starts at type load, so
        /// the first batch usually waits little or not at all.
        /// </summary>
        private static DateTime nextRequestTime = DateTime.UtcNow;
        private readonly ApiService _apiService;
        /// <summary>
        /// Null while not monitoring. MonitorProcesses only creates one when null, and
        /// StopProcessChecking disposes and nulls it, so a restart after a stop builds a fresh
        /// watcher.
        /// </summary>
        private ManagementEventWatcher _watcher;
        private string _exeStatus;
        /// <summary>
        /// Keyed by the lowercase hex SHA-256 of a checked file. Every verdict path drops the entry
        /// for that hash.
        /// </summary>
        private ConcurrentDictionary<string, bool> _waitingExes;

        /// <summary>
        /// Native ntdll entry points that take a process handle and return an int status code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtTerminateProcess(IntPtr processHandle, uint exitStatus);

        [System.Runtime.InteropServices.DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtSuspendProcess(IntPtr processHandle);

        [System.Runtime.InteropServices.DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtResumeProcess(IntPtr processHandle);

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the text is unchanged.
        /// </summary>
        public string ExeStatus
        {
            get => _exeStatus;
            set
            {
                _exeStatus = value;
                OnPropertyChanged(nameof(ExeStatus));
            }
        }

        // Property changed event to notify the UI
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The saas sets are replaced wholesale by LoadWhitelist and LoadBlacklist. The user sets
        /// are maintained by the WhiteListFile and BlackListFile helpers and grow with every benign
        /// backend verdict. All entries are compared as lowercase hex hashes.
        /// </summary>
        private HashSet<string> saasWhitelist = new HashSet<string>();
        private HashSet<string> saasBlacklist = new HashSet<string>();
        private HashSet<string> userWhitelist = new HashSet<string>();
        private HashSet<string> userBlacklist = new HashSet<string>();
        /// <summary>
        /// Only stores its arguments. No list is loaded and no watcher is started until the
        /// matching methods are called.
        /// </summary>
        public ExeFileCheckerModel(string companyName, ApiService apiService)
        {
            _waitingExes = new ConcurrentDictionary<string, bool>();
            this.companyName = companyName;
            this._apiService = apiService;
        }

        /// <summary>
        /// Makes up to four fetch attempts, one second apart, then swaps the cloud whitelist for
        /// the answer. Hashes the cloud dropped go to the user whitelist helper. For example, an
        /// old set {a, b} and a new set {b, c} pass elementsLeft = {a}. If all four attempts return
        /// null, the set stays as it was and elementsLeft is empty.
        /// </summary>
        public async Task LoadWhitelist()
        {
            var saasWhiteList_org = new HashSet<string>(saasWhitelist);

            StringBuilder sList = new StringBuilder();
            int repeatCount = 0;

            List<WhitelistItem> saasWhitelists = await _apiService.GetWhitelistDataAsync("pefile", 1000, "application");
            // One first call plus at most three retries, so a dead backend costs about three
            // seconds of delay on top of the calls themselves.
            while (saasWhitelists == null && repeatCount < 3)
            {
                repeatCount++;
                await Task.Delay(1000);
                saasWhitelists = await _apiService.GetWhitelistDataAsync("pefile", 1000, "application");
            }

            if (saasWhitelists != null)
            {
                // Cleared only once the cloud has answered: a failed reload keeps the last list.
                saasWhitelist.Clear();
                foreach (var item in saasWhitelists)
                {
                    // Entries without Text_Data are skipped. Duplicates collapse in the HashSet
                    // but still appear twice in the logged string.
                    if (item.Text_Data != null)
                    {
                        saasWhitelist.Add(item.Text_Data);
                        sList.Append(item.Text_Data + ";");
                    }
                }

                Logger.Log($"ExeChecker SaasWhiteList: {sList.ToString()}");
            }

            // Except is deferred and yields distinct elements, so the difference is computed when
            // the helper enumerates it, against saasWhitelist as it stands then.
            var elementsLeft = saasWhiteList_org.Except(saasWhitelist);
            WhiteListFile.LoadUserWhitelist_DeleteIfNeeded(userWhitelist, "pefile", elementsLeft);
        }

        /// <summary>
        /// Mirror of LoadWhitelist for the blacklist: same retry count and delay, same
        /// replace-on-success rule, and dropped hashes handed to
        /// BlackListFile.LoadUserBlacklist_DeleteIfNeeded.
        /// </summary>
        public async Task LoadBlacklist()
        {
            var saasBlackList_org = new HashSet<string>(saasBlacklist);

            StringBuilder sList = new StringBuilder();
            int repeatCount = 0;

            List<BlacklistItem> saasBlacklists = await _apiService.GetBlacklistDataAsync("pefile", 1000, "application");
            while (saasBlacklists == null && repeatCount < 3)
            {
                repeatCount++;
                await Task.Delay(1000);
                saasBlacklists = await _apiService.GetBlacklistDataAsync("pefile", 1000, "application");
            }

            if (saasBlacklists != null)
            {
                saasBlacklist.Clear();
                foreach (var item in saasBlacklists)
                {
                    if (item.Text_Data != null)
                    {
                        saasBlacklist.Add(item.Text_Data);
                        sList.Append(item.Text_Data + ";");
                    }
                }

                Logger.Log($"ExeChecker SaasBlackList: {sList.ToString()}");
            }

            var elementsLeft = saasBlackList_org.Except(saasBlacklist);
            BlackListFile.LoadUserBlacklist_DeleteIfNeeded(userBlacklist, "pefile", elementsLeft);
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. A failure to create or start the WMI
        /// watcher lands in ExeStatus and the log instead of reaching the caller.
        /// </summary>
        public async Task StartProcessChecking()
        {
            try
            {
                MonitorProcesses();
                ExeStatus = "Process checking started.";
                Logger.Log($"Exe checker started");
            }
            catch (Exception ex)
            {
                ExeStatus = "Error: " + ex.Message;
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(StartProcessChecking)} - Error: {ex.ToString()}");
            }
        }

        /// <summary>
        /// With no watcher it only sets the status text again, so repeated calls are harmless.
        /// </summary>
        public void StopProcessChecking()
        {
            try
            {
                if (_watcher != null)
                {
                    _watcher.Stop();
                    _watcher.Dispose();
                    _watcher = null;
                }
                ExeStatus = "Process checking stopped.";
                Logger.Log($"Exe checker stopped");
            }
            catch (Exception ex)
            {
                ExeStatus = "Error while stopping process checking: " + ex.Message;
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(StopProcessChecking)} - Error: {ex.ToString()}");
            }
        }

        private void MonitorProcesses()
        {
            if (_watcher == null)
            {
                // Every process start on the machine raises one event carrying ProcessName and
                // ProcessID, which OnProcessStarted reads.
                _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                // ManagementEventWatcher raises events on its own worker thread, not the UI
                // thread, which is why every notification further down goes through the
                // dispatcher.
                _watcher.EventArrived += OnProcessStarted;
                _watcher.Start();
            }
        }

        /// <summary>
        /// Returns null when the process has already exited, has no main module, or when any
        /// exception occurs. Every exception is logged first. Callers treat null as "skip this
        /// process", so nothing gets suspended in that case.
        /// </summary>
        private string GetFilePathByPid(int pid)
        {
            try
            {
                using Process process = Process.GetProcessById(pid);
                if (process.HasExited)
                {
                    return null;
                }
                else
                {
                    if (process.MainModule != null)
                    {
                        return process.MainModule.FileName;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Reading MainModule can fail for processes this one may not inspect. Those
                // processes simply go unchecked.
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(GetFilePathByPid)} (UnauthorizedAccessException) - Error: {ex.ToString()}");
                return null;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(GetFilePathByPid)} (Win32Exception) - Error: {ex.ToString()}");
                return null;
            }
            catch (ArgumentException ex)
            {
                // Process.GetProcessById throws ArgumentException when the PID is no longer
                // running, which is common for short-lived processes.
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(GetFilePathByPid)} (ArgumentException) - Error: {ex.ToString()}");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(GetFilePathByPid)} - Error: {ex.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// Process.Handle opens the process. If it is gone or cannot be opened, the exception
        /// propagates up to OnProcessStarted, which logs it.
        /// </summary>
        private static void SuspendProcess(string name, int pid)
        {
            using Process process = Process.GetProcessById(pid);
            NtSuspendProcess(process.Handle);
            Logger.Log($"Process {name} {pid} has been suspended.");
        }

        /// <summary>
        /// Only the benign paths call this. A process whose file is blocked, by list or by backend
        /// verdict, is left suspended.
        /// </summary>
        private static void ResumeProcess(string name, int pid)
        {
            using Process process = Process.GetProcessById(pid);
            if (process == null)
            {
                return;
            }
            NtResumeProcess(process.Handle);
            Logger.Log($"Process {name} {pid} has been resumed.");
        }

        /// <summary>
        /// Event handler for the watcher, so it has to be async void. Name and ID are read from the
        /// trace event. Convert.ToInt32 turns the boxed unsigned PID into an int.
        /// </summary>
        private async void OnProcessStarted(object sender, EventArrivedEventArgs e)
        {
            string processName = e.NewEvent.Properties["ProcessName"].Value.ToString();
            int processId = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);

            try
            {
                // A process that exits, or a file that goes, while it is checked throws: that is
                // logged here, and does not end the agent.
                await DetectProcessStarted(processId, processName);
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(DetectProcessStarted)} - Error: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Branches are tested in order and the first match wins. A process named exactly EXCEL.EXE
        /// or WINWORD.EXE (case-sensitive) takes the first branch, "setup.exe" or "node.exe" the
        /// second, and any other name ending in .exe, .bat, .ps1 and so on the third. msteams.exe
        /// and RuntimeBroker.exe suffixes and ConfigWindow.IgnoreCompanyProcesses are excluded
        /// everywhere.
        /// </summary>
        public async Task DetectProcessStarted(int processId, string processName)
        {
            if (processName != "lac_win_installer.exe" &&
                !processName.EndsWith("RuntimeBroker.exe", StringComparison.OrdinalIgnoreCase) &&
                !processName.EndsWith("msteams.exe", StringComparison.OrdinalIgnoreCase) &&
                (processName == "EXCEL.EXE" || processName == "WINWORD.EXE") &&
                !ConfigWindow.IgnoreCompanyProcesses.Contains(processName))
            {
                string filePath = GetFilePathByPid(processId);
                if (filePath == null)
                {
                    return;
                }

                // The four prefix tests are case-insensitive. "C:\Program Files" has no trailing
                // slash, so it also matches "C:\Program Files (x86)". Files under these prefixes
                // are never suspended or hashed.
                if (!filePath.StartsWith(@"C:\Program Files", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"D:\a\_work\", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"C:\Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    // The size test runs before suspension, so an oversized file keeps running
                    // with only a tray notice and is never hashed or listed.
                    if (fileInfo.Length > FileSizeLimit)
                    {
                        // Dispatcher.Invoke blocks this worker thread until the UI thread has
                        // shown the notice. It relies on a WPF Application being present.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("File Size Limit Exceeded", $"File {filePath} exceeds the 500MB size limit and will not be checked.");
                        });
                        return;
                    }

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        TrayNotification.Show("Check Excel file Starting", $"Please wait a moment while we check the sheet file {filePath}. The sheet file will be temporarily paused during this verification.");
                    });

                    // Suspends before hashing and checking, so the program stays paused for the
                    // whole check, including any backend round trip and rate-limit wait.
                    SuspendProcess(processName, processId);

                    // The hash is the lookup key for all four sets and for _waitingExes. The size
                    // is read again here for the backend payload.
                    string fileHashString = ComputeFileHashString(filePath);
                    long fileSize = new FileInfo(filePath).Length;

                    Logger.Log($"Processing process: {processName} (PID: {processId}) - {filePath} - Hash: {fileHashString}");

                    // The same LoadWhiteStatus enum is used for both list checks. Any value other
                    // than NotInWhiteList counts as a hit.
                    var listStatus = WhiteListFile.LoadWhiteList_AndCheck(saasWhitelist, userWhitelist, "pefile", fileHashString);
                    Logger.Log($"ExeChecker WhiteList: {fileHashString} -> {listStatus}");
                    if (listStatus != LoadWhiteStatus.NotInWhiteList)
                    {
                        Logger.Log($"The file {filePath} whitelist by cache.");
                        Logger.Log($"ExeCheck started: {processName} (PID: {processId}) - Hash: {fileHashString} SUCCESS, is in whitelist");
                        if (_waitingExes.ContainsKey(fileHashString))
                            _waitingExes.TryRemove(fileHashString, out bool value);
                        ResumeProcess(processName, processId);
                        return;
                    }

                    // Reached only after a whitelist miss, so a hash present on both lists is
                    // always allowed.
                    listStatus = BlackListFile.LoadBlackList_AndCheck(saasBlacklist, userBlacklist, "pefile", fileHashString);
                    Logger.Log($"ExeChecker BlackList: {fileHashString} -> {listStatus}");
                    if (listStatus != LoadWhiteStatus.NotInWhiteList)
                    {
                        Logger.Log($"The file {filePath} blacklist by cache.");
                        // The file is unlocked and then moved while its process stays suspended.
                        // BlockFile may poll for up to about ten seconds.
                        FileUnlocker.UnlockFile(filePath);
                        BlockFile(filePath);

                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} FAILED, is in blacklist");
                        if (_waitingExes.ContainsKey(fileHashString))
                            _waitingExes.TryRemove(fileHashString, out bool value);

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}.");
                        });
                        return;
                    }

                    // A false result covers three cases: a Malware prediction, a null response, or
                    // a failed request. So when the backend cannot be reached, the file is blocked
                    // and the process stays suspended.
                    var checkResult = await CheckFileWithBackend_LockedFile(filePath, fileHashString, fileSize);
                    if (checkResult)
                    {
                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} SUCCESS, file is benign");
                        ResumeProcess(processName, processId);
                    }
                    else
                    {
                        // It's malware

                        Logger.Log("File " + filePath + " is classified as Malware");

                        FileUnlocker.UnlockFile(filePath);
                        BlockFile(filePath);

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}. The file has been blocked and moved.");
                        });

                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} FAILED, file is malware .. closing waiting process");
                    }
                    // Runs after both backend outcomes, so the waiting entry never outlives the
                    // check.
                    if (_waitingExes.ContainsKey(fileHashString))
                        _waitingExes.TryRemove(fileHashString, out bool value);
                }
            }
            else if (!processName.EndsWith("msteams.exe", StringComparison.OrdinalIgnoreCase) &&
                    !ConfigWindow.IgnoreCompanyProcesses.Contains(processName) && !processName.EndsWith("RuntimeBroker.exe", StringComparison.OrdinalIgnoreCase) &&
                    (processName == "lac_win_installer.exe" ||
                    processName == "setup.exe" ||
                    processName == ".pkg" ||
                    processName == ".apk" ||
                    processName == "npm.exe" ||
                    processName == "node.exe" ||
                    processName == ".php" ||
                    processName == ".py"))
            {
                // Second group: names compared by exact equality after the first branch failed.
                // The pipeline is the same as in the spreadsheet branch. Only the notification
                // wording differs.
                string filePath = GetFilePathByPid(processId);
                if (filePath == null)
                {
                    return;
                }

                if (!filePath.StartsWith(@"C:\Program Files", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"D:\a\_work\", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"C:\Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo.Length > FileSizeLimit)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("File Size Limit Exceeded", $"File {filePath} exceeds the 500MB size limit and will not be checked.");
                        });
                        return;
                    }

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        TrayNotification.Show("Check Doc file Starting", $"Please wait a moment while we check the doc file {filePath}. The doc file will be temporarily paused during this verification.");
                    });

                    // As in the first branch, suspension comes after the size check and before
                    // hashing, so skipped files are never paused.
                    SuspendProcess(processName, processId);

                    string fileHashString = ComputeFileHashString(filePath);
                    long fileSize = new FileInfo(filePath).Length;

                    Logger.Log($"Processing process: {processName} (PID: {processId}) - {filePath} - Hash: {fileHashString}");

                    var listStatus = WhiteListFile.LoadWhiteList_AndCheck(saasWhitelist, userWhitelist, "pefile", fileHashString);
                    Logger.Log($"ExeChecker WhiteList: {fileHashString} -> {listStatus}");
                    if (listStatus != LoadWhiteStatus.NotInWhiteList)
                    {
                        Logger.Log($"The file {filePath} whitelist by cache.");
                        Logger.Log($"ExeCheck started: {processName} (PID: {processId}) - Hash: {fileHashString} SUCCESS, is in whitelist");
                        if (_waitingExes.ContainsKey(fileHashString))
                            _waitingExes.TryRemove(fileHashString, out bool value);
                        ResumeProcess(processName, processId);
                        return;
                    }

                    // Blacklist hits skip the backend entirely and, like a malware verdict, leave
                    // the process suspended.
                    listStatus = BlackListFile.LoadBlackList_AndCheck(saasBlacklist, userBlacklist, "pefile", fileHashString);
                    Logger.Log($"ExeChecker BlackList: {fileHashString} -> {listStatus}");
                    if (listStatus != LoadWhiteStatus.NotInWhiteList)
                    {
                        Logger.Log($"The file {filePath} blacklist by cache.");
                        FileUnlocker.UnlockFile(filePath);
                        BlockFile(filePath);

                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} FAILED, is in blacklist");
                        if (_waitingExes.ContainsKey(fileHashString))
                            _waitingExes.TryRemove(fileHashString, out bool value);

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}.");
                        });
                        return;
                    }

                    // Same verdict handling as the first branch. An unreachable backend counts as
                    // malware.
                    var checkResult = await CheckFileWithBackend_LockedFile(filePath, fileHashString, fileSize);
                    if (checkResult)
                    {
                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} SUCCESS, file is benign");
                        ResumeProcess(processName, processId);
                    }
                    else
                    {
                        // It's malware

                        Logger.Log("File " + filePath + " is classified as Malware");

                        FileUnlocker.UnlockFile(filePath);
                        BlockFile(filePath);

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}. The file has been blocked and moved.");
                        });

                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} FAILED, file is malware .. closing waiting process");
                    }
                    if (_waitingExes.ContainsKey(fileHashString))
                        _waitingExes.TryRemove(fileHashString, out bool value);
                }
            }
            else if (!processName.EndsWith("msteams.exe", StringComparison.OrdinalIgnoreCase) &&
                    !ConfigWindow.IgnoreCompanyProcesses.Contains(processName) && !processName.EndsWith("RuntimeBroker.exe", StringComparison.OrdinalIgnoreCase) &&
                    (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".php", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".py", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".scr", StringComparison.OrdinalIgnoreCase) ||
                    processName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)))
            {
                // Third group: any remaining name ending in one of the listed extensions,
                // case-insensitive. Most ordinary program launches end up here.
                string filePath = GetFilePathByPid(processId);
                if (filePath == null)
                {
                    return;
                }

                if (!filePath.StartsWith(@"C:\Program Files", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"D:\a\_work\", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith(@"C:\Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo.Length > FileSizeLimit)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("File Size Limit Exceeded", $"File {filePath} exceeds the 500MB size limit and will not be checked.");
                        });
                        return;
                    }

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        TrayNotification.Show("Check Process Starting", $"Please wait a moment while we check the exe file {filePath}. The process will be temporarily paused during this verification.");
                    });

                    // From this point on, the process stays paused until a whitelist hit or a
                    // benign verdict resumes it.
                    SuspendProcess(processName, processId);

                    string fileHashString = ComputeFileHashString(filePath);
                    long fileSize = new FileInfo(filePath).Length;

                    Logger.Log($"Processing process: {processName} (PID: {processId}) - {filePath} - Hash: {fileHashString}");

                    var listStatus = WhiteListFile.LoadWhiteList_AndCheck(saasWhitelist, userWhitelist, "pefile", fileHashString);
                    Logger.Log($"ExeChecker WhiteList: {fileHashString} -> {listStatus}");
                    if (listStatus != LoadWhiteStatus.NotInWhiteList)
                    {
                        Logger.Log($"The file {filePath} whitelist by cache.");
                        Logger.Log($"ExeCheck started: {processName} (PID: {processId}) - Hash: {fileHashString} SUCCESS, is in whitelist");
                        if (_waitingExes.ContainsKey(fileHashString))
                            _waitingExes.TryRemove(fileHashString, out bool value);
                        ResumeProcess(processName, processId);
                        return;
                    }

                    listStatus = BlackListFile.LoadBlackList_AndCheck(saasBlacklist, userBlacklist, "pefile", fileHashString);
                    Logger.Log($"ExeChecker BlackList: {fileHashString} -> {listStatus}");
                    if (listStatus != LoadWhiteStatus.NotInWhiteList)
                    {
                        Logger.Log($"The file {filePath} blacklist by cache.");
                        FileUnlocker.UnlockFile(filePath);
                        BlockFile(filePath);

                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} FAILED, is in blacklist");
                        if (_waitingExes.ContainsKey(fileHashString))
                            _waitingExes.TryRemove(fileHashString, out bool value);

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}.");
                        });
                        return;
                    }

                    // Benign verdicts also add the hash to userWhitelist inside the check, so the
                    // next start of the same file is resolved from the cache without a backend
                    // call.
                    var checkResult = await CheckFileWithBackend_LockedFile(filePath, fileHashString, fileSize);
                    if (checkResult)
                    {
                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} SUCCESS, file is benign");
                        ResumeProcess(processName, processId);
                    }
                    else
                    {
                        // It's malware

                        Logger.Log("File " + filePath + " is classified as Malware");

                        FileUnlocker.UnlockFile(filePath);
                        BlockFile(filePath);

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}. The file has been blocked and moved.");
                        });

                        Logger.Log($"ExeCheck finished: {processName} (PID: {processId}) - Hash: {fileHashString} FAILED, file is malware .. closing waiting process");
                    }
                    // Same cleanup as the other branches: the entry for this hash is removed
                    // whichever verdict came back.
                    if (_waitingExes.ContainsKey(fileHashString))
                        _waitingExes.TryRemove(fileHashString, out bool value);
                }
            }
        }

        /// <summary>
        /// The path is wrapped in quotes so that spaces survive as one argument. If
        /// GetWordExecutablePath returns null, Process.Start throws for the missing file name, and
        /// the catch shows that as a message box.
        /// </summary>
        private void OpenWordFile(string filePath)
        {
            try
            {
                // Default Word executable path
                string wordPath = GetWordExecutablePath();

                var startInfo = new ProcessStartInfo
                {
                    FileName = wordPath,
                    Arguments = "\"" + filePath + "\""
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Can not open Word file {filePath}: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the App Paths default value under HKLM first. If that is missing, it reads the
        /// shell\Open\command default of the ProgID from GetProgID and takes the text between the
        /// first two double quotes. Returns null when neither lookup succeeds.
        /// </summary>
        private static string GetWordExecutablePath()
        {
            string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                if (key != null)
                {
                    object value = key.GetValue(null);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }

            string progId = GetProgID("Word.Application");
            if (progId != null)
            {
                string commandPath = $@"{progId}\shell\Open\command";
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(commandPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(null);
                        if (value != null)
                        {
                            string command = value.ToString();
                            // For a command like "C:\X\WINWORD.EXE" /n "%1", firstQuote is 0 and
                            // secondQuote is 17, so Substring(1, 16) returns C:\X\WINWORD.EXE.
                            // With no quote at all, both indexes are -1 and the test fails.
                            int firstQuote = command.IndexOf('"');
                            int secondQuote = command.IndexOf('"', firstQuote + 1);
                            if (firstQuote >= 0 && secondQuote > firstQuote)
                            {
                                return command.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
                            }
                        }
                    }
                }
            }

            return null; // fallback
        }

        /// <summary>
        /// Reads the default value of the ProgID subkey under the fixed CLSID key in
        /// HKEY_CLASSES_ROOT. Returns null if the key or the value is absent.
        /// </summary>
        private static string GetProgID(string applicationName)
        {
            string clsidPath = @"CLSID\{000209FF-0000-0000-C000-000000000046}\ProgID"; // Word CLSID
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsidPath))
            {
                if (key != null)
                {
                    object value = key.GetValue(null);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }

            return null; // fallback
        }

        /// <summary>
        /// Sends the path, hash, size and system information through PostVirusCheck. Any prediction
        /// other than the exact, case-sensitive string "Malware" counts as benign, including a null
        /// prediction. Benign hashes are persisted and added to userWhitelist.
        /// </summary>
        private async Task<bool> CheckFileWithBackend(string filePath, string fileHashString, long fileSize)
        {
            try
            {
                await RateLimitRequests();
                var systemInfo = Systems.GetSystemInfo();
                var data = new { filePath, fileHashString, fileSize, systemInfo };

                ExeCheckDto response = await _apiService.PostVirusCheck(filePath, data);

                if (response != null)
                {
                    bool isBenign = response.prediction != "Malware";

                    if (isBenign)
                    {
                        WhiteListFile.SaveItemToUserWhitelist(fileHashString, "pefile");
                        userWhitelist.Add(fileHashString);
                    }

                    return isBenign;
                }
                // No verdict from the cloud: the file is not taken as benign.
                return false;
            }
            catch (Exception ex)
            {
                // An exception is shown as a tray notice and reported as false, which the callers
                // treat like a malware verdict.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    TrayNotification.Show("Failed to check exe file.", "Error checking file: " + ex.Message);
                });

                return false;
            }
        }

        /// <summary>
        /// Used by DetectProcessStarted. Sends the file's bytes along with the metadata, after
        /// waiting for a rate-limit slot.
        /// </summary>
        private async Task<bool> CheckFileWithBackend_LockedFile(string filePath, string fileHashString, long fileSize)
        {
            try
            {
                await RateLimitRequests();
                var systemInfo = Systems.GetSystemInfo();
                var data = new { filePath, fileHashString, fileSize, systemInfo };

                string fileName = Path.GetFileName(filePath);
                // The image is open by the suspended process, so it is read through
                // FileUnlocker.ReadLockedFile. The whole file, up to the 500 MB limit, is held in
                // memory for the upload.
                byte[] fileBytes = FileUnlocker.ReadLockedFile(filePath);
                ExeCheckDto response = await _apiService.PostVirusCheck_LockedFile(fileName, fileBytes, data);

                if (response != null)
                {
                    // Same verdict rule as CheckFileWithBackend: only the exact string "Malware"
                    // marks a file as bad.
                    bool isBenign = response.prediction != "Malware";

                    if (isBenign)
                    {
                        WhiteListFile.SaveItemToUserWhitelist(fileHashString, "pefile");
                        userWhitelist.Add(fileHashString);
                    }

                    return isBenign;
                }
                // No verdict from the cloud: the file is not taken as benign.
                return false;
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    TrayNotification.Show("Failed to check exe file.", "Error checking file: " + ex.Message);
                });

                return false;
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails while any other handle to the file is open. Only
        /// IOException maps to false. Other exceptions, such as UnauthorizedAccessException,
        /// propagate to the caller.
        /// </summary>
        private static bool CanAccessFile(string filePath)
        {
            try
            {
                // Try to open the file with exclusive access
                using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fs.Close(); // If successful, close the stream
                }
                return true; // If no exception was thrown, access is granted
            }
            catch (IOException ex) // Only catch IOExceptions related to file locks
            {
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(CanAccessFile)} - Error: {ex.ToString()}");
                return false; // If an exception occurs, the file is in use by another thread
            }
        }

        /// <summary>
        /// Moves the file to &lt;Program Files&gt;\&lt;Const.programName&gt;\BlockedFiles under its
        /// own name plus ".blocked". Any failure, including a destination that already exists, is
        /// logged and swallowed.
        /// </summary>
        private void BlockFile(string filePath)
        {
            try
            {
                // Define a directory for blocked files
                string blockedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), $"{Const.programName}\\BlockedFiles");
                Directory.CreateDirectory(blockedFolder);

                // Define the blocked file path
                string blockedFileName = Path.GetFileName(filePath) + ".blocked";
                string blockedFilePath = Path.Combine(blockedFolder, blockedFileName);

                int tryCount = 0;
                // Polls every 500 ms for at most 20 retries, about ten seconds. This Thread.Sleep
                // blocks the WMI event thread for that time.
                while (!CanAccessFile(filePath) && tryCount < 20)
                {
                    tryCount++;
                    Thread.Sleep(500);
                }
                // One last access test after polling. If the file is still in use, it stays where
                // it is and no notification is shown.
                if (CanAccessFile(filePath))
                {
                    // Move the file
                    File.Move(filePath, blockedFilePath);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        TrayNotification.Show("Malware Alert", $"Malware detected in {filePath}. The file has been blocked and moved.");
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ExeFileCheckerModel.{nameof(BlockFile)} - Error: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the hash can be taken while the running process still
        /// holds the file. The result is 64 lowercase hex characters. For example, bytes AB 01
        /// become "AB-01" and then "ab01".
        /// </summary>
        private string ComputeFileHashString(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Every call increments the counter. The 60th call waits until nextRequestTime, then
        /// resets the counter and sets nextRequestTime one minute ahead. For example, if the last
        /// reset was 20 seconds ago, the 60th call sleeps about 40 seconds. Because it holds the
        /// semaphore while sleeping, every other caller queues behind it.
        /// </summary>
        private async Task RateLimitRequests()
        {
            await semaphore.WaitAsync();
            try
            {
                currentRequestCount++;
                if (currentRequestCount >= maxRequestsPerMinute)
                {
                    var delay = nextRequestTime - DateTime.UtcNow;
                    if (delay > TimeSpan.Zero)
                    {
                        await Task.Delay(delay);
                    }
                    currentRequestCount = 0;
                    nextRequestTime = DateTime.UtcNow.AddMinutes(1);
                }
            }
            finally
            {
                // Released in finally so that a failed delay cannot leave the single slot taken
                // and block all later backend checks.
                semaphore.Release();
            }
        }
    }
}
