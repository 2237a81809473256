/*
 * Watches the Sysmon operational event log, keeps a dated text log of selected events, and sends
 * the details of each process-start event whose SHA256 hash is new to a remote classifier through
 * ApiService. A malware verdict leads to an attempt to kill the started process, but only if its
 * executable still matches; a benign verdict caches the hash so the same binary is skipped for one
 * day. The duplicate cache lives in duplicateValues, one bucket per event ID, and is mirrored in
 * per-ID text files that the constructor reloads and that every lookup prunes and rewrites.
 * LoadWhitelist should finish before events arrive so that whitelisted hashes are skipped, and
 * StartProcess starts both the watcher and a daily purge of old dated log folders.
 */
using SelmeNix.Services;
using SelmeNix.Utils;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Text.RegularExpressions;

namespace SelmeNix.ViewModels
{
    internal class SysmonModel
    {
        private EventLogWatcher _watcher;
        private string _companyName;
        private ApiService _apiService;
        /// <summary>
        /// Serialises the two dated log writers, which share _eventCounts and may write into the
        /// same day folder from concurrent event callbacks.
        /// </summary>
        private readonly object _fileLock = new object();
        /// <summary>
        /// Running count of entries per event ID; WriteSysmonEventLog and WriteSysmonEventResponse
        /// both advance the same key, and only the former saves it to a count file.
        /// </summary>
        private readonly Dictionary<int, int> _eventCounts = new Dictionary<int, int>();
        /// <summary>
        /// Holds one Sysmon_Events_{id}.txt per event ID, each line being value,timestamp in
        /// round-trip format, so the duplicate cache survives restarts.
        /// </summary>
        private readonly string _hashLogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sysmon");
        /// <summary>
        /// Maps an event ID to (value → UTC time recorded); a bucket exists only after
        /// LoadAndCleanHashCacheFromFile found a file for it or IsDuplicate created it.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, DateTime>> duplicateValues = new();
        /// <summary>
        /// Both age checks use &lt;=, so an entry exactly one day old still counts.
        /// </summary>
        private readonly TimeSpan _retentionWindow = TimeSpan.FromDays(1); // Retain data for 1 day
        /// <summary>
        /// Replaced wholesale by LoadWhitelist; only Text_Data is used, compared exactly and
        /// case-sensitively against a process-start SHA256.
        /// </summary>
        private List<ApiService.WhitelistItem> whitelistItems = new List<ApiService.WhitelistItem>();
        /// <summary>
        /// Events whose OriginalFileName matches one of these, ignoring case, are dropped before
        /// any logging or classification; events without that field never match.
        /// </summary>
        private string[] whitelistOriginalFileNameDefault = new[]
{
    "cmd.exe",                // Windows Command Line Interface
    "powershell.exe",         // PowerShell script interpreter
    "wscript.exe",            // Windows Script Host
    "cscript.exe",            // Command-line script host
    "mshta.exe",              // Microsoft HTML Application Host
    "rundll32.exe",           // Run DLLs easily
    "regsvr32.exe",           // Register OCX controls
    "reg.exe",                // Registry Editor
    "schtasks.exe",           // Task Scheduler
    "taskeng.exe",            // Task Scheduler Engine
    "wmic.exe",               // Windows Management Instrumentation
    "svchost.exe",            // Host process for services
    "services.exe",           // Service Control Manager
    "dllhost.exe",            // COM Surrogate
    "explorer.exe",           // Windows Explorer
    "msiexec.exe",            // Windows Installer
    "bitsadmin.exe",          // Background Intelligent Transfer Service
    "certutil.exe",           // Certificate Utility
    "net.exe",                // Network utility
    "net1.exe",               // Variant of net.exe, used more often on newer systems
    "sc.exe",                 // Service Control command-line
    "at.exe",                 // Task Scheduler (legacy)
    "find.exe",               // Search for text
    "findstr.exe",            // Find strings in files
    "whoami.exe",             // Show current user
    "ipconfig.exe",           // Network configuration
    "netstat.exe",            // Network statistics
    "systeminfo.exe",         // System information
    "wevtutil.exe",           // Event log utility
    "appinstaller.exe",       // App Installer CLI
    "taskhostw.exe",          // Host for Windows Tasks
    "odbcconf.exe",           // ODBC Config Tool
    "python.exe"              // Scripting environment (if installed)
};



        /// <summary>
        /// Creates the cache folder and reloads the four cache files before any event can arrive,
        /// which is why this runs without taking the lock.
        /// </summary>
        public SysmonModel(string companyName, ApiService apiService)
        {
            _apiService = apiService;
            _companyName = companyName;

            if (!Directory.Exists(_hashLogFolder))
            {
                Directory.CreateDirectory(_hashLogFolder);
            }

            LoadAndCleanHashCacheFromFile(1);
            LoadAndCleanHashCacheFromFile(3);
            LoadAndCleanHashCacheFromFile(5);
            LoadAndCleanHashCacheFromFile(13);
        }

        /// <summary>
        /// Fetches the whitelist, retrying up to three times one second apart (four calls in all);
        /// if every call yields null the list stays empty, because it was cleared first.
        /// </summary>
        public async Task LoadWhitelist()
        {
            whitelistItems.Clear();
            var sList = new StringBuilder();
            int repeatCount = 0;
            var list = await _apiService.GetWhitelistDataAsync("llm-behavior", 1000, "application");

            while (list == null && repeatCount < 3)
            {
                repeatCount = repeatCount + 1;
                await Task.Delay(1000);
                list = await _apiService.GetWhitelistDataAsync("llm-behavior", 1000, "application");
            }

            if (list != null)
            {
                whitelistItems = list;

                Logger.Log($"ExeChecker SaasWhiteList: {sList}");
            }
        }

        /// <summary>
        /// Any failure while opening the log channel is logged and not rethrown, so callers cannot
        /// tell that no watcher is running.
        /// </summary>
        public async Task StartProcess()
        {

            try
            {
                // The purge loop starts before the watcher, so it runs even if the watcher cannot
                // be created; each call to StartProcess starts one more loop.
                StartSysmonLogCleanup();

                // 1. Define the event query
                EventLogQuery eventQuery = new EventLogQuery("Microsoft-Windows-Sysmon/Operational", PathType.LogName);

                // 2. Watch for events in real-time
                _watcher = new EventLogWatcher(eventQuery);

                // 3. Define what happens when an event is logged
                _watcher.EventRecordWritten += SysmonEventLogEventRead;

                // 4. Enable the watcher
                _watcher.Enabled = true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: StartProcess - Error: {ex}");
            }
        }



        /// <summary>
        /// Requires StartProcess to have assigned _watcher; disabling it stops further
        /// EventRecordWritten callbacks.
        /// </summary>
        public async void StopProcess()
        {
            _watcher.Enabled = false;
            Logger.Log("Sysmon Listen Stopped");
        }

        // Events are handled on several threads at once, so the cache and its files are reached
        // under one lock.
        private bool IsDuplicate(string value, int eventId)
        {
            lock (duplicateValues)
            {
                // Pruning comes first, so a value older than the retention window reads as new; it
                // also means this ID's file is rewritten on every lookup.
                RemoveExpiredEntries(eventId);
                // Creating the bucket here is what later allows AddCheckDuplicate to record a
                // value for this ID.
                if (!duplicateValues.ContainsKey(eventId))
                    duplicateValues[eventId] = new Dictionary<string, DateTime>();

                // Tests presence only and does not refresh the stored time, so a value expires one
                // day after it was added, however often it recurs.
                return duplicateValues[eventId].TryGetValue(value, out _);
            }
        }

        /// <summary>
        /// Must follow an IsDuplicate call for the same ID, because it does nothing when the bucket
        /// is missing.
        /// </summary>
        private void AddCheckDuplicate(string value, int eventId)
        {
            var now = DateTime.UtcNow;

            lock (duplicateValues)
            {
                if (!duplicateValues.ContainsKey(eventId))
                    return;

                // Overwrites any earlier time for the value, while the append below adds another
                // line; on reload the last line wins.
                duplicateValues[eventId][value] = now;

                // Save to file with timestamp
                AppendToFile(value, now, eventId);
            }
        }

        private void AppendToFile(string sha256, DateTime timestamp, int eventId)
        {
            var fileName = Path.Combine(_hashLogFolder, $"Sysmon_Events_{eventId}.txt");

            // Each line is the value, a comma, then a UTC time in round-trip form ending in Z,
            // which LoadAndCleanHashCacheFromFile parses back.
            File.AppendAllText(fileName, $"{sha256},{timestamp:O}{Environment.NewLine}");
        }



        /// <summary>
        /// Renders a node as indented text with CRLF line breaks; used for both the dated event log
        /// and the payload sent with PostLLMSaveLogs.
        /// </summary>
        private string XmlNodeToString(XmlNode node)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ", // 2 spaces
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = false // set false if you want <?xml ...?> at the top
            };

            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                node.WriteTo(writer);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The caller must hold the duplicateValues lock; this drops stale values from memory and
        /// rewrites the file with the entries that remain.
        /// </summary>
        private void RemoveExpiredEntries(int eventId)
        {
            var now = DateTime.UtcNow;
            var updatedLines = new List<string>();
            var removedValues = new List<string>();
            var filename = Path.Combine(_hashLogFolder, $"Sysmon_Events_{eventId}.txt");

            // Without a bucket nothing is pruned and the file is left untouched.
            if (!duplicateValues.ContainsKey(eventId))
                return;

            var entries = duplicateValues[eventId];

            foreach (var entry in entries)
            {
                // Example: a value stored at 10:00 UTC yesterday is kept at 09:00 today (23 hours
                // old) and removed at 11:00 (25 hours old).
                if ((now - entry.Value) <= _retentionWindow)
                {
                    updatedLines.Add($"{entry.Key},{entry.Value:O}");
                }
                else
                {
                    // Expired keys are only collected here and removed after the loop, because
                    // changing a Dictionary while enumerating it throws.
                    removedValues.Add(entry.Key);
                }
            }

            // Remove expired entries from memory
            foreach (var val in removedValues)
                entries.Remove(val);

            // Rewrite the file with only valid entries
            File.WriteAllLines(filename, updatedLines);
        }




        /// <summary>
        /// Appends the full event XML to events_{id}.txt in today's local-date folder and saves the
        /// running count beside it.
        /// </summary>
        private void WriteSysmonEventLog(int eventId, string xmlString)
        {
            var logFolder = DateTime.Now.ToString("yyyy-MM-dd");
            var logFolderPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs/Sysmon"), logFolder);
            var logFileName = Path.Combine(logFolderPath, $"events_{eventId}.txt");
            var countFile = Path.Combine(logFolderPath, $"events_{eventId}_count.txt");

            lock (_fileLock)
            {
                Directory.CreateDirectory(logFolderPath);

                // A missing file means this is the first event of this ID in a new day folder, so
                // the count restarts at 1; otherwise it continues, so three earlier writes give 4.
                if (!File.Exists(logFileName))
                {
                    _eventCounts[eventId] = 1; // Start from 1 for the first event
                }
                else
                {
                    _eventCounts[eventId] = _eventCounts.ContainsKey(eventId) ? _eventCounts[eventId] + 1 : 1;
                }

                // Write the event details into the log file
                File.AppendAllText(logFileName, $"Id: {eventId}{Environment.NewLine}");
                File.AppendAllText(logFileName, xmlString + Environment.NewLine);

                // The count file is overwritten each time, so it holds only the latest number.
                File.WriteAllText(countFile, _eventCounts[eventId].ToString());
            }
        }

        /// <summary>
        /// Writes to a separate events_llm_{id}.txt: the field fragment sent to the classifier, the
        /// serialised response, and the kill outcome when there is one.
        /// </summary>
        private void WriteSysmonEventResponse(int eventId, string xmlString, string responseContent, string statusProcessKilled)
        {
            var logFolder = DateTime.Now.ToString("yyyy-MM-dd");
            var logFolderPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs/Sysmon"), logFolder);
            var logFileName = Path.Combine(logFolderPath, $"events_llm_{eventId}.txt");

            lock (_fileLock)
            {
                Directory.CreateDirectory(logFolderPath);

                if (!File.Exists(logFileName))
                {
                    _eventCounts[eventId] = 1; // Start from 1 for the first event
                }
                else
                {
                    _eventCounts[eventId] = _eventCounts.ContainsKey(eventId) ? _eventCounts[eventId] + 1 : 1;
                }

                // Write the event details into the log file
                File.AppendAllText(logFileName, $"Id: {eventId}{Environment.NewLine}");
                File.AppendAllText(logFileName, xmlString + Environment.NewLine);
                File.AppendAllText(logFileName, responseContent + Environment.NewLine);

                // Empty on the benign path and for other verdicts, so only a kill attempt adds a
                // status line.
                if (!string.IsNullOrEmpty(statusProcessKilled))
                {
                    File.AppendAllText(logFileName, statusProcessKilled + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Deletes dated subfolders whose names parse as dates older than 30 days; folders with
        /// other names are left alone, and any error ends the pass after being logged.
        /// </summary>
        private void CleanupOldSysmonLogs()
        {
            try
            {
                string sysmonLogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs/sysmon");

                if (!Directory.Exists(sysmonLogDir))
                    return;

                foreach (var folder in Directory.GetDirectories(sysmonLogDir))
                {
                    var folderName = Path.GetFileName(folder); // e.g. "2025-07-10"

                    if (DateTime.TryParse(folderName, out var folderDate))
                    {
                        // A folder name parses to midnight, so a folder dated exactly 30 days back
                        // is already older than now minus 30 days at any later time of day, and it
                        // is removed.
                        if (folderDate < DateTime.Now.AddDays(-30))
                        {
                            Directory.Delete(folder, true);
                            Logger.Log($"Deleted old sysmon log folder: {folderName}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: CleanupOldSysmonLogs - Error: {ex}");
            }
        }

        private void StartSysmonLogCleanup()
        {
            // Background loop with no stop condition; it purges at once and then every 24 hours
            // for the life of the process.
            Task.Run(async () =>
            {
                while (true)
                {
                    // Clean once per "day"
                    CleanupOldSysmonLogs();

                    // Wait 24 hours before next cleanup
                    await Task.Delay(TimeSpan.FromDays(1));
                }
            });
        }



        /// <summary>
        /// Runs for each new Sysmon record; any exception, for example from reading a null
        /// classification, ends up in the outer catch and is only logged.
        /// </summary>
        private async void SysmonEventLogEventRead(object obj, EventRecordWrittenEventArgs arg)
        {
            if (arg.EventRecord == null) return;

            try
            {
                int eventId = arg.EventRecord.Id;
                var nameSpace = "ns";
                var spaceUri = "http://schemas.microsoft.com/win/2004/08/events/event";

                var eventDoc = new XmlDocument();
                // The record is parsed into a DOM so that its named EventData fields can be read
                // with XPath under the event-schema namespace registered below.
                eventDoc.LoadXml(arg.EventRecord.ToXml());

                var eventElement = eventDoc.DocumentElement;
                var nsmgr = new XmlNamespaceManager(eventDoc.NameTable);
                nsmgr.AddNamespace(nameSpace, spaceUri);

                var originalFilename = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='OriginalFileName']", nsmgr)?.InnerText;
                // A null OriginalFileName never matches the list, so events without that field
                // continue.
                if (whitelistOriginalFileNameDefault.Contains(originalFilename, StringComparer.OrdinalIgnoreCase))
                {
                    return;
                }

                // These IDs are logged after the name filter but before any duplicate check, so
                // repeated events still reach the dated log.
                if (eventId == 1 || eventId == 3 || eventId == 5 || eventId == 13)
                {
                    WriteSysmonEventLog(eventId, XmlNodeToString(eventElement));
                }

                bool duplicate = false;
                switch (eventId)
                {
                    case 1:
                        ///LLM SEcurity Check
                        var hashString = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='Hashes']", nsmgr)?.InnerText;
                        string sha256Hash = string.Empty;
                        if (!string.IsNullOrEmpty(hashString))
                        {
                            // Captures exactly 64 uppercase hex digits after SHA256=; lowercase
                            // hex or a missing entry leaves sha256Hash empty, and the event is
                            // dropped below.
                            var match = Regex.Match(hashString, @"SHA256=([A-F0-9]{64})");

                            if (match.Success)
                            {
                                sha256Hash = match.Groups[1].Value;
                                duplicate = IsDuplicate(sha256Hash, arg.EventRecord.Id);
                            }

                            // Built for each event, so a later LoadWhitelist takes effect; the
                            // comparison is ordinal and case-sensitive.
                            var whitelistStrings = whitelistItems.Select(item => item.Text_Data).ToArray();

                            // Stops on a cached hash, a missing hash or a whitelisted hash, so
                            // only new, unlisted binaries cost a classifier call.
                            if (duplicate || string.IsNullOrEmpty(sha256Hash) || whitelistStrings.Contains(sha256Hash))
                            {
                                return;
                            }

                            var image = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='Image']", nsmgr)?.InnerText;
                            var fileVersion = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='FileVersion']", nsmgr)?.InnerText;
                            var description = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='Description']", nsmgr)?.InnerText;
                            var product = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='Product']", nsmgr)?.InnerText;
                            var company = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='Company']", nsmgr)?.InnerText;
                            var commandLine = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='CommandLine']", nsmgr)?.InnerText;
                            var currentDirectory = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='CurrentDirectory']", nsmgr)?.InnerText;
                            var user = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='User']", nsmgr)?.InnerText;
                            var parentImage = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='ParentImage']", nsmgr)?.InnerText;
                            var parentCommandLine = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='ParentCommandLine']", nsmgr)?.InnerText;
                            var parentUser = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='ParentUser']", nsmgr)?.InnerText;

                            // Field values are inserted as-is; a missing field gives an empty
                            // element, because a null interpolates as nothing.
                            var eventDataLLM =
                            $"<Data Name=\"Image\">{image}</Data>\r\n" +
                            $"<Data Name=\"FileVersion\">{fileVersion}</Data>\r\n" +
                            $"<Data Name=\"Description\">{description}</Data>\r\n" +
                            $"<Data Name=\"Product\">{product}</Data>\r\n" +
                            $"<Data Name=\"Company\">{company}</Data>\r\n" +
                            $"<Data Name=\"OriginalFileName\">{originalFilename}</Data>\r\n" +
                            $"<Data Name=\"CommandLine\">{commandLine}</Data>\r\n" +
                            $"<Data Name=\"CurrentDirectory\">{currentDirectory}</Data>\r\n" +
                            $"<Data Name=\"User\">{user}</Data>\r\n" +
                            $"<Data Name=\"ParentImage\">{parentImage}</Data>\r\n" +
                            $"<Data Name=\"ParentUser\">{parentUser}</Data>\r\n" +
                            $"<Data Name=\"ParentCommandLine\">{parentCommandLine}</Data>";

                            // The handler is async void, so the watcher does not wait for this
                            // call, and other events may be handled in the meantime.
                            var response = await _apiService.PostLLM(eventDataLLM);

                            // System details are attached before serialising, so they appear in
                            // both the response log and PostLLMSaveLogs.
                            response.pcInfo = JsonConvert.SerializeObject(Systems.GetSystemInfo());

                            var llmResponseJson = JsonConvert.SerializeObject(response);
                            var statusProcessKilled = "";

                            // Verdicts are compared in lower case; any verdict other than benign
                            // or malware is only written to the response log.
                            if (response.classification.ToLower() == "benign")
                            {
                                // Only benign hashes enter the cache, so a hash judged malware is
                                // sent to the classifier again each time it starts.
                                AddCheckDuplicate(sha256Hash, arg.EventRecord.Id);
                            }
                            else if (response.classification.ToLower() == "malware")
                            {
                                // Without a ProcessId field nothing is killed or reported, and
                                // statusProcessKilled stays empty.
                                var processId = eventDoc.SelectSingleNode($"//{nameSpace}:Event/{nameSpace}:EventData/{nameSpace}:Data[@Name='ProcessId']", nsmgr)?.InnerText;

                                if (processId != null)
                                {
                                    try
                                    {
                                        // A non-numeric ID, a process that has already exited, or
                                        // a MainModule read that is refused all throw, and the
                                        // catch below reports a failure with that message.
                                        var parsedPID = int.Parse(processId);
                                        using Process processKill = Process.GetProcessById(parsedPID);
                                        // The classifier takes a while: if the flagged process has ended
                                        // meanwhile, its ID may now name another program, which is spared.
                                        if (!string.Equals(processKill.MainModule?.FileName, image, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Throwing sends this case into the same catch, so the
                                            // tray notice, the server call and the response log
                                            // all carry the mismatch message.
                                            throw new ArgumentException($"Process {parsedPID} no longer runs {image}.");
                                        }

                                        // The status is set and the success reported only after
                                        // Kill returns, so a throwing Kill is recorded as a
                                        // failure.
                                        processKill.Kill();

                                        statusProcessKilled = "Process terminated!";
                                        TrayNotification.Show("Monitor Process", "Process terminated!");
                                        await _apiService.PostLLMSaveLogs(arg.EventRecord.Id, XmlNodeToString(eventElement), "pending", "terminated", llmResponseJson);
                                    }
                                    catch (Exception ex)
                                    {
                                        statusProcessKilled = ex.Message ?? "";
                                        TrayNotification.Show("Monitor Process", ex.Message ?? "");
                                        await _apiService.PostLLMSaveLogs(arg.EventRecord.Id, XmlNodeToString(eventElement), "pending", "failure", llmResponseJson);
                                    }
                                }
                            }

                            // Reached for every classified event, after the kill attempt if one
                            // was made.
                            WriteSysmonEventResponse(arg.EventRecord.Id, eventDataLLM, llmResponseJson, statusProcessKilled);
                        }
                        break;
                    case 5:
                        // True only when this image is already in the event-5 bucket; returning
                        // then just ends the handler, as nothing follows the switch.
                        duplicate = ProcessSysmonProcessTerminated(arg);
                        if (duplicate) return;

                        break;
                    case 13:
                        // The check only sets duplicate; the event needs no further work here.
                        duplicate = ProcessSysmonRegistryValueSet(arg);
                        break;
                }
            }

            catch (Exception ex)
            {
                Logger.Log($"Function: SysmonEventLogEventRead - Error: {ex}");
            }
        }


        /// <summary>
        /// Parses the record again and treats the Image path as the duplicate key; an empty or
        /// missing path is never a duplicate.
        /// </summary>
        private bool ProcessSysmonProcessTerminated(EventRecordWrittenEventArgs arg)
        {
            var eventDoc = new XmlDocument();
            eventDoc.LoadXml(arg.EventRecord.ToXml());
            var nsmgr = new XmlNamespaceManager(eventDoc.NameTable);
            nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/win/2004/08/events/event");

            var image = eventDoc.SelectSingleNode($"//ns:Event/ns:EventData/ns:Data[@Name='Image']", nsmgr)?.InnerText;

            // Because && short-circuits, IsDuplicate, with its pruning and file rewrite, runs only
            // for a non-empty path.
            return ( !string.IsNullOrEmpty(image) && IsDuplicate(image, arg.EventRecord.Id) );
        }

        /// <summary>
        /// Keys a registry event by TargetObject and Details joined with no separator, so key path
        /// A with details B gives AB.
        /// </summary>
        private bool ProcessSysmonRegistryValueSet(EventRecordWrittenEventArgs arg)
        {
            var eventDoc = new XmlDocument();
            eventDoc.LoadXml(arg.EventRecord.ToXml());
            var nsmgr = new XmlNamespaceManager(eventDoc.NameTable);
            nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/win/2004/08/events/event");

            var targetObject = eventDoc.SelectSingleNode($"//ns:Event/ns:EventData/ns:Data[@Name='TargetObject']", nsmgr)?.InnerText;
            var details = eventDoc.SelectSingleNode($"//ns:Event/ns:EventData/ns:Data[@Name='Details']", nsmgr)?.InnerText;
            var resultString = targetObject + details;
            // With both fields missing the joined string is empty, and the event is not a
            // duplicate.
            return (!string.IsNullOrEmpty(resultString) && IsDuplicate(resultString, arg.EventRecord.Id));
        }

        /// <summary>
        /// Rebuilds one bucket from its file, keeping only lines with exactly two comma-separated
        /// parts and a parseable time inside the retention window, then rewrites the file with just
        /// those lines.
        /// </summary>
        private void LoadAndCleanHashCacheFromFile(int eventId)
        {
            var fileName = Path.Combine(_hashLogFolder, $"Sysmon_Events_{eventId}.txt");

            // With no file the bucket stays absent until IsDuplicate creates it on first use.
            if (!File.Exists(fileName))
                return;

            var now = DateTime.UtcNow;
            var validLines = new List<string>();
            var validDict = new Dictionary<string, DateTime>();

            foreach (var line in File.ReadLines(fileName))
            {
                var parts = line.Split(',');
                // RoundtripKind reads the Z suffix as UTC, so subtracting from UtcNow gives the
                // true age; a value containing a comma splits into three parts and is dropped.
                if (parts.Length == 2 && DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var ts))
                {
                    if ((now - ts) <= _retentionWindow)
                    {
                        // If a value appears on several lines, the last valid line sets its time.
                        validDict[parts[0]] = ts;
                        validLines.Add($"{parts[0]},{ts:O}");
                    }
                }
            }

            // Store in memory
            duplicateValues[eventId] = validDict;

            // Overwrite the file with only valid entries
            File.WriteAllLines(fileName, validLines);
        }
    }
}
