/*
 * Runs a local intercepting proxy that watches the pages a browser opens and answers with a
 * warning page when the host is blacklisted or a remote check flags it as phishing. The
 * constructor fixes the loopback address and port. StartProcess builds the Titanium proxy and
 * writes and registers a PAC file, and StopProcess undoes that. LoadWhitelist and LoadBlacklist
 * fill three static host sets from the API and a user file under one reader/writer lock. OnRequest
 * reads those sets for each browser HTML request before falling back to CheckUrl, which whitelists
 * clean hosts and publishes its result through change-notifying properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Models;
using Forms = System.Windows.Forms;
using Logger = SelmeNix.Utils.Logger;
using ProxySettings = SelmeNix.Utils.ProxySettings;
using Systems = SelmeNix.Utils.Systems;
using System.Timers;
using Newtonsoft.Json;
using SelmeNix.Models;
using System.Windows.Controls;
using static SelmeNix.Services.ApiService;
using SelmeNix.Services;
using System.Windows;
using System.Collections;
using RestSharp;
using Newtonsoft.Json.Linq;
using PacServer = SelmeNix.Utils.PacServer;
using WhiteListFile = SelmeNix.Utils.WhiteListFile;
using System.Linq.Expressions;

namespace SelmeNix.ViewModels
{
    /// <summary>
    /// View model that owns the proxy lifecycle and the host lists. Its bindable properties show
    /// the result of the most recent remote check.
    /// </summary>
    public class UrlCheckerModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Client for the list downloads and the phishing check; it is supplied by the caller and
        /// never replaced.
        /// </summary>
        private readonly ApiService _apiService;
        /// <summary>
        /// Backing fields for the bindable properties. CheckUrl overwrites all the result fields on
        /// every answered check, so they reflect only the latest domain.
        /// </summary>
        private string _status;
        private string _url;
        private string _domain;
        private string _domainAccuracy;
        private string _domainPhishing;
        private string _domainPhishingAccuracy;
        private string _mainCategory;
        private string _subCategory;
        /// <summary>
        /// Shared out target for Uri.TryCreate in both list loaders; it holds whatever the last
        /// parsed entry was.
        /// </summary>
        private Uri uriTemp;

        // New dictionary to track waiting URLs.
        private readonly ConcurrentDictionary<string, bool> _waitingUrls;

        /// <summary>
        /// Created by StartProxy and set back to null by StopProxy, so a null value means no proxy
        /// is listening.
        /// </summary>
        private ProxyServer _proxyServer;
        private ExplicitProxyEndPoint _explicitEndPoint;
        /// <summary>
        /// Only StartProxyMonitor and StopProxyMonitor touch this timer.
        /// </summary>
        private System.Timers.Timer _proxyMonitorTimer;
        /// <summary>
        /// Created once, on the first enabled SetProxyPac call, and kept after that; StopProxy does
        /// not clear it.
        /// </summary>
        private PacServer _pacServer;
        /// <summary>
        /// The PAC file sits next to the executable and is rewritten each time the PAC server is
        /// first created.
        /// </summary>
        private string _pacFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "proxy.pac");
        /// <summary>
        /// Default port, which the constructor replaces with the value from ProxySettings.
        /// </summary>
        private int proxyPort = 8080;
        private string ProxyServerAddress;
        /// <summary>
        /// Sent with every remote check.
        /// </summary>
        private string companyName;
        // Cached WhiteList and BlackList
        private static HashSet<string> saasWhiteList = new HashSet<string>();
        /// <summary>
        /// These sets are static, so every instance shares them. They hold bare hosts taken from
        /// Uri.Host, and lookups use exact, case-sensitive string equality under rwLock.
        /// </summary>
        private static HashSet<string> saasBlackList = new HashSet<string>();
        /// <summary>
        /// Hosts that passed a remote check or came from the user whitelist file. OnRequest lets
        /// these through before any blacklist-free host reaches the API.
        /// </summary>
        private static HashSet<string> userWhiteList = new HashSet<string>();
        
        /// <summary>
        /// Lower-case process names without ".exe", as Process.ProcessName returns them. Only
        /// requests from these processes are inspected.
        /// </summary>
        private static readonly HashSet<string> BrowserProcesses = new HashSet<string>
        {
            "opera",
            "chrome",
            "firefox",
            "msedge",
            "iexplore",
            "browser"
        };
        /// <summary>
        /// HTML sent back in place of the real response for blacklisted or flagged hosts, with
        /// Content-Type text/html. It is a plain verbatim string, so its single-quoted attributes
        /// need no escaping.
        /// </summary>
        private string blockPage = @"
                        <!doctype html>
                        <html lang='en'>
                        <head>
                          <meta charset='UTF-8' />
                          <meta name='viewport' content='width=device-width, initial-scale=1.0' />
                          <title>AI ShieldNet Alert</title>
                          <style>
                            body {
                              font-family: Arial, sans-serif;
                            }
                            .text-base {
                              font-size: 16px;
                            }
                            .flex {
                              display: flex;
                            }
                            .flex-col {
                              flex-direction: column;
                            }
                            .justify-center {
                              justify-content: center;
                            }
                            .items-center {
                              align-items: center;
                            }
                            .h-screen {
                              height: 100vh;
                            }
                            .w-full {
                              width: 100%;
                            }
                            .bg-white {
                              background-color: #ffffff;
                            }
                            .w-3-4 {
                              width: 75%;
                            }
                            .max-w-3xl {
                              max-width: 48rem;
                            }
                            .mb-2 {
                              margin-bottom: 0.5rem;
                            }
                            .text-blue-500 {
                              color: #3b82f6;
                            }
                            .w-32 {
                              width: 8rem;
                            }
                            .h-auto {
                              height: auto;
                            }
                            .mx-auto {
                              margin-left: auto;
                              margin-right: auto;
                            }
                            .font-bold {
                              font-weight: bold;
                            }
                            .text-3xl {
                              font-size: 1.875rem;
                              line-height: 2.25rem;
                            }
                            .text-red-800 {
                              color: #b91c1c;
                            }
                            .text-gray-700 {
                              color: #374151;
                            }
                            .w-1-2 {
                              width: 50%;
                            }
                            .h8 {
                              height: 2rem;
                            }
                            .h36 {
                              height: 9rem;
                            }
                            .my-2 {
                              margin-top: 0.5rem;
                              margin-bottom: 0.5rem;
                            }
                            .mt-4 {
                              margin-top: 1rem;
                            }
                            .gap-4 {
                              gap: 1rem;
                            }
                            .text-center {
                              text-align: center;
                            }
                            .text-sm {
                              font-size: 0.875rem;
                            }
                            .bg-red-100 {
                              background-color: #fee2e2;
                            }
                            .hover\\:bg-red-200:hover {
                              background-color: #fecaca;
                            }
                            .py-2 {
                              padding-top: 0.5rem;
                              padding-bottom: 0.5rem;
                            }
                            .px-4 {
                              padding-left: 1rem;
                              padding-right: 1rem;
                            }
                            .rounded {
                              border-radius: 0.375rem;
                            }
                            .border-red-800 {
                              border-color: #b91c1c;
                            }
                            .mt-8 {
                              margin-top: 2rem;
                            }
                            .bg-green-50 {
                              background-color: #ecfdf5;
                            }
                            .hover\\:bg-green-200:hover {
                              background-color: #bbf7d0;
                            }
                            .border {
                              border-width: 1px;
                            }
                            .border-green-800 {
                              border-color: #065f46;
                            }
                            .text-green-600 {
                              color: #16a34a;
                            }
                            .text-blue-600 {
                              color: #2563eb;
                            }
                            . text-center {
                                text-align: center;
                            }
                          </style>
                        </head>

                        <body>
                          <div class='text-base'>
                            <div class='flex flex-col justify-center items-center h-screen w-full bg-white'>
                              <div class='w-3-4 max-w-3xl'>
                                <h2 class='font-bold text-3xl text-center mb-2 text-red-800'>Phishing Alert: Warning</h2>
                                <p class='text-gray-700 text-base text-center mb-2'>Our AI systems have both flagged this site as phishing.</p>
                                <p>Phishing sites are designed to look like legitimate websites in order to steal your personal information, such as your username, password, and credit card number. If you are unsure whether a website is legitimate, it is always best to err on the side of caution and do not enter any personal information.</p>
                                <div class='flex justify-center'>
                                    <img src='https://i.postimg.cc/x1NY1Wty/phishing-image-3.png' alt='Phishing Image' class='w-1-2 h36 mx-auto' />
                                </div>
                                <p class='text-gray-700 my-2'>This is just an alert. If you have not entered any personal information on the website, you do not need to take any further action. However, if you have entered any personal information, you should change your password for the account immediately and contact your bank or credit card company to let them know that you may have been the victim of a phishing attack.</p>
                              </div>
                              <div class='mt-8 flex justify-center text-base'>
                                <a href='#' class='text-blue-600'>Contact Your Administrator</a>
                              </div>
                            </div>
                          </div>
                        </body>
                        </html>
                    ";
        /// <summary>
        /// One lock guards all three static sets. Writers are the two loaders and CheckUrl, and the
        /// reader is IsListed. With the default no-recursion policy, a thread must not enter it
        /// again while already holding it.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim rwLock = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Reading the license file throws if the file is missing or unreadable, and deserializing
        /// throws on malformed JSON. Either failure makes construction fail.
        /// </summary>
        public UrlCheckerModel(string companyName, ApiService apiService)
        {
            // Must run before ProxyServerAddress is built, because the address embeds this port.
            proxyPort = ProxySettings.ReadProxyPort();
            this.ProxyServerAddress = "127.0.0.1:" + proxyPort.ToString();
            string licenseFile = LicenseService.GetLicenseFilePath();
            string jsonString = File.ReadAllText(licenseFile);
            LicenseDto licenseDict = JsonConvert.DeserializeObject<LicenseDto>(jsonString);
            _waitingUrls = new ConcurrentDictionary<string, bool>();
            this.companyName = companyName;
            this._apiService = apiService;
        }
        // --- Load Whitelist from API into memory ---
        public async Task LoadWhitelist()
        {
            // Snapshot of the old cloud list, compared later to find hosts that the new list
            // dropped.
            HashSet<string> saasWhiteList_org = new HashSet<string>(saasWhiteList);
            StringBuilder sList = new StringBuilder();
            // Retries up to three times, one second apart, while the API returns null. That makes
            // four calls and about three seconds of waiting at most.
            int repeatCount = 0;
            var whitelistResponse = await _apiService.GetWhitelistDataAsync("phishing", 1000, "application");
            while (whitelistResponse == null && repeatCount < 3)
            {
                repeatCount += 1;
                await Task.Delay(1000);
                whitelistResponse = await _apiService.GetWhitelistDataAsync("phishing", 1000, "application");
            }
            // If every attempt returned null, the in-memory list keeps its previous contents.
            if (whitelistResponse != null)
            {
                rwLock.EnterWriteLock(); // Acquire exclusive lock
                try
                {
                    // Cleared only once the cloud has answered: a failed reload keeps the last list.
                    saasWhiteList.Clear();
                    foreach (var item in whitelistResponse)
                    {
                        try
                        {
                            if (Uri.TryCreate(item.Text_Data, UriKind.Absolute, out uriTemp))
                            {
                                saasWhiteList.Add(uriTemp.Host);
                                sList.Append($"{uriTemp.Host};");
                            }
                        }
                        catch (Exception ex)
                        {
                            SelmeNix.Utils.Logger.Log($"Function: UrlCheckerModel.LoadWhiteList - Error: {ex}");
                        }
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock(); // Release lock
                }
                // Logs the accepted hosts as one semicolon-separated line, e.g. "a.com;b.com;".
                SelmeNix.Utils.Logger.Log($"UrlChecker SaasWhiteList: {sList}");
            }
            // Except is deferred, so it runs when the helper enumerates it, against the cloud list
            // at that moment. For example, old {a,b} and new {b,c} give {a}. After a failed reload
            // the two lists match and nothing is removed.
            IEnumerable<string> _removedItems = saasWhiteList_org.Except(saasWhiteList);
            // Read user whitelist file
            rwLock.EnterWriteLock();
            try
            {
                WhiteListFile.LoadUserWhitelist_DeleteIfNeeded(userWhiteList, "url", _removedItems);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }
        // --- Load Blacklist from API into memory ---
        public async Task LoadBlacklist()
        {
            // Mirrors LoadWhitelist's retry and reload steps, but it does not check the user file
            // and does not log the accepted list.
            HashSet<string> saasBlackList_org = new HashSet<string>(saasBlackList);
            StringBuilder sList = new StringBuilder();
            int repeatCount = 0;
            var blacklistResponse = await _apiService.GetBlacklistDataAsync("phishing", 1000, "application");
            // Same retry rule as the whitelist: at most four calls with one-second pauses between
            // them.
            while (blacklistResponse == null && repeatCount < 3)
            {
                repeatCount += 1;
                await Task.Delay(1000);
                blacklistResponse = await _apiService.GetBlacklistDataAsync("phishing", 1000, "application");
            }
            if (blacklistResponse != null)
            {
                rwLock.EnterWriteLock(); // Acquire exclusive lock
                try
                {
                    // Cleared only after a non-null answer, so a failed reload leaves the last
                    // blacklist in force.
                    saasBlackList.Clear();
                    foreach (var item in blacklistResponse)
                    {
                        try
                        {
                            if (Uri.TryCreate(item.Text_Data, UriKind.Absolute, out uriTemp))
                            {
                                saasBlackList.Add(uriTemp.Host);
                                sList.Append($"{uriTemp.Host};");
                            }
                        }
                        catch (Exception ex)
                        {
                            SelmeNix.Utils.Logger.Log($"Function: UrlCheckerModel.LoadBlacklist - Error: {ex}");
                        }
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock(); // Release lock
                }
            }
        }
        /// <summary>
        /// Each setter raises PropertyChanged on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public string Url
        {
            get => _url;
            set
            {
                _url = value;
                OnPropertyChanged(nameof(Url));
            }
        }
        public string Domain
        {
            get => _domain;
            set
            {
                _domain = value;
                OnPropertyChanged(nameof(Domain));
            }
        }

        public string DomainAccuracy
        {
            get => _domainAccuracy;
            set
            {
                _domainAccuracy = value;
                OnPropertyChanged(nameof(DomainAccuracy));
            }
        }

        public string DomainPhishing
        {
            get => _domainPhishing;
            set
            {
                _domainPhishing = value;
                OnPropertyChanged(nameof(DomainPhishing));
            }
        }

        public string DomainPhishingAccuracy
        {
            get => _domainPhishingAccuracy;
            set
            {
                _domainPhishingAccuracy = value;
                OnPropertyChanged(nameof(DomainPhishingAccuracy));
            }
        }

        public string MainCategory
        {
            get => _mainCategory;
            set
            {
                _mainCategory = value;
                OnPropertyChanged(nameof(MainCategory));
            }
        }

        public string SubCategory
        {
            get => _subCategory;
            set
            {
                _subCategory = value;
                OnPropertyChanged(nameof(SubCategory));
            }
        }
        /// <summary>
        /// Raised after the proxy has been started or stopped, and only when no exception occurred
        /// before the Invoke.
        /// </summary>
        public event Action ProxyStarted;
        public event Action ProxyStopped;
        /// <summary>
        /// Gates OnRequest. While it is false, every request passes through the proxy unchecked.
        /// </summary>
        public bool IsActive { get; set; }

        // Define the P/Invoke method
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        /// <summary>
        /// IsActive is set before StartProxy, so requests that reach the new proxy are inspected at
        /// once. Any exception from starting is turned into a Status message and logged instead of
        /// being thrown.
        /// </summary>
        public async Task StartProcess()
        {
            try
            {
                Status = "Process started...";
                IsActive = true;
                StartProxy();
                ProxyStarted?.Invoke();
                SelmeNix.Utils.Logger.Log("Url checker Started");
            }
            catch (Exception ex)
            {
                Status = "Error: " + ex.Message;
                SelmeNix.Utils.Logger.Log($"Function: UrlCheckerModel.StartProcess - Error: {ex}");
            }
        }

        /// <summary>
        /// IsActive is cleared first, so for the two-second delay before the proxy stops, requests
        /// pass through without checks. The method is async void, so callers cannot await it, and
        /// its exceptions end up in Status.
        /// </summary>
        public async void StopProcess()
        {
            try
            {
                Status = "Process stopped.";
                IsActive = false;
                await Task.Delay(2000);
                StopProxy();
                ProxyStopped?.Invoke();
                SelmeNix.Utils.Logger.Log("Url checker Stopped");
            }
            catch (Exception ex)
            {
                Status = "Error: " + ex.Message;
                SelmeNix.Utils.Logger.Log($"Function: UrlCheckerModel.StopProcess - Error: {ex}");
            }
        }

        /// <summary>
        /// Calling this again while a proxy exists skips construction but still restarts settings
        /// watching and re-registers the PAC file.
        /// </summary>
        private void StartProxy()
        {
            if (_proxyServer == null)
            {
                // Handlers must be attached before Start so that no request arrives without
                // OnRequest in place.
                _proxyServer = new ProxyServer(true, false, false);

                _proxyServer.BeforeRequest += OnRequest;

                // Listens only on loopback with SSL decryption enabled. This lets OnRequest see
                // HTTPS URLs and answer them with the block page.
                _explicitEndPoint = new ExplicitProxyEndPoint(IPAddress.Loopback, proxyPort, decryptSsl: true);
                _proxyServer.AddEndPoint(_explicitEndPoint);
                _proxyServer.Start(true);
                foreach (var endpoint in _proxyServer.ProxyEndPoints)
                {
                    Logger.Log(
                        $"Listening on IP: {endpoint.IpAddress} Port: {endpoint.Port} IsHttps: {(endpoint.DecryptSsl ? "HTTPS" : "HTTP")}");
                }
            }

            // Watching starts after the listener is up, and StopProxy stops it in the reverse
            // order.
            ProxySettings.StartWatching();
            SetProxyPac(enable: true);
        }

        public void StopProxy()
        {
            // Stops the listener before detaching the handler, then drops the instance so that the
            // next StartProxy builds a new one.
            if (_proxyServer != null)
            {
                _proxyServer.Stop();
                _proxyServer.BeforeRequest -= OnRequest;
                _proxyServer = null;
            }

            ProxySettings.StopWatching();
            SetProxyPac(false);
        }

        /// <summary>
        /// Sets the plain system proxy to ProxyServerAddress. Only the monitor timer calls it;
        /// StartProxy uses the PAC route instead.
        /// </summary>
        private void SetProxy(bool enable)
        {
            ProxySettings.SetProxy(enable, ProxyServerAddress);
        }

        /// <summary>
        /// Enabling writes the PAC file and starts the server only the first time. Disabling just
        /// unregisters the PAC address and leaves any running server in place.
        /// </summary>
        private void SetProxyPac(bool enable)
        {
            if (enable)
            {
                if (_pacServer == null)
                {
                    CreatePacFile();
                    _pacServer = new PacServer(_pacFilePath);
                    _pacServer.Start();
                }
            }

            // The PAC address is fixed here and does not follow proxyPort, whereas the file's
            // contents do.
            ProxySettings.SetProxyPac(enable, "http://localhost:9000/proxy.pac");
        }

        private void CreatePacFile()
        {
            // Build a PAC file that checks if the destination host is one of Microsoft endpoints.
            // If it is, use "DIRECT" (i.e. bypass the proxy).
            string pacContent = "function FindProxyForURL(url, host) {\r\n" +
                 "                 if (host) {\r\n" +
                 "                    var h = host.toLowerCase();\r\n" +
                 "\r\n" +
                 "                    if (h.indexOf(\".microsoft.com\") > -1 ||\r\n" +
                 "                        h.indexOf(\".windowsupdate.com\") > -1 ||\r\n" +
                 "                        h.indexOf(\".update.microsoft.com\") > -1 ||\r\n" +
                 "                        h.indexOf(\".msocdn.com\") > -1 ||\r\n" +
                 "                        h.indexOf(\".microsoftonline.com\") > -1 ||\r\n" +
                 "                        h.indexOf(\".office.com\") > -1 ||\r\n" +
                 "                        h.indexOf(\".microsoftstore.com\") > -1) {\r\n" +
                 "                        return \"DIRECT\";\r\n" +
                 "                    }\r\n" +
                 "                }\r\n" +
                 "\r\n" +
                 "                return \"PROXY " + ProxyServerAddress + "; DIRECT\";\r\n" +
            "            }";
            File.WriteAllText(_pacFilePath, pacContent, Encoding.UTF8);
        }

        /// <summary>
        /// Looks up the process that owns the client connection and checks its lower-cased name
        /// against BrowserProcesses. If the process has exited, its name stays empty and the result
        /// is false. Any exception, including a missing ProcessId, is logged and also gives false.
        /// </summary>
        private bool IsBrowserTabRequest(SessionEventArgs e)
        {
            try
            {
                var p = GetProcessById(e.HttpClient.ProcessId.Value);

                var currentProcessName = "";

                if (p != null)
                {
                    currentProcessName = p.ProcessName.ToLower();
                }

                return BrowserProcesses.Contains(currentProcessName);
            }
            catch (Exception ex)
            {
                SelmeNix.Utils.Logger.Log($"Function: UrlCheckerModel.IsBrowserTabRequest - Error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Scans every running process instead of calling Process.GetProcessById, so a vanished
        /// process yields null rather than an exception.
        /// </summary>
        private Process GetProcessById(int processId)
        {
            var allProcesses = Process.GetProcesses();

            return allProcesses.FirstOrDefault(p => p.Id == processId);
        }

        // --- Multi-Thread Proxy Request Handling ---
        private string GetDomainPart(string url)
        {
            var uri = new Uri(url);
            return uri.Host;
        }

        /// <summary>
        /// The checks run in a fixed order: blacklist, user whitelist, wait for any check already
        /// running on the same domain, cloud whitelist, then the remote check. Returning without
        /// calling e.Ok lets the request continue to the real server.
        /// </summary>
        private async Task OnRequest(object sender, SessionEventArgs e)
        {
            if (IsActive && IsBrowserTabRequest(e))
            {
                // Only requests whose text form mentions text/html, as a browser's Accept header
                // for a page does, are checked. Images, scripts and API calls pass straight
                // through.
                if (!e.HttpClient.Request.ToString().Contains("text/html"))
                {
                    return;
                }
                string domain = GetDomainPart(e.HttpClient.Request.Url);
                // Check Blacklist
                if (IsListed(saasBlackList, domain))
                {
                    e.Ok(blockPage, new List<HttpHeader>
                            {
                                new HttpHeader("Content-Type", "text/html")
                            });
                    return;
                }
                if (IsListed(userWhiteList, domain))
                {
                    return;
                }
                // Polls every 100 ms until the in-flight check for this domain finishes. This
                // keeps parallel requests for one page from sending duplicate remote checks at the
                // same time.
                while (_waitingUrls.ContainsKey(domain))
                {
                    await System.Threading.Tasks.Task.Delay(100);
                }
                if(IsListed(saasWhiteList, domain))
                {
                    return;
                }

                // Marks the domain as being checked. TryRemove after the await clears the mark
                // whether the result was phishing or not.
                _waitingUrls.TryAdd(domain, true);
                // CheckUrl never throws, because it turns errors into false, so this line always
                // goes on to remove the waiting mark.
                bool isPhishing = await CheckUrl(domain, this.companyName);
                bool removed;
                _waitingUrls.TryRemove(domain, out removed);
                if (isPhishing)
                {
                    // Replaces the page with the warning HTML; the request never reaches the
                    // flagged server.
                    e.Ok(blockPage, new List<HttpHeader>
                            {
                                new HttpHeader("Content-Type", "text/html")
                            });
                    return;
                }
            }
        }

        /// <summary>
        /// The lists are read under the reader lock, as a reload may be writing them.
        /// </summary>
        private bool IsListed(HashSet<string> list, string domain)
        {
            // Readers can run in parallel, but a reload's writer lock blocks them until Clear and
            // refill have finished, so a lookup never sees a half-built list.
            rwLock.EnterReadLock();
            try
            {
                return list.Contains(domain);
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Function that sends a URL to the API and returns the result.
        /// </summary>
        /// <param name="url">The URL to check.</param>
        /// <returns>True if the URL is flagged as phishing.</returns>
        public async Task<bool> CheckUrl(string url, string companyName)
        {
            try
            {
                //API Key
                var companyApiKey = "YOUR_COMPANY_API_KEY";

                // System details are sent with every check.
                object systemInfo = Utils.Systems.GetSystemInfo();

                SelmeNix.Utils.Logger.Log("Url checker domain: " + url);
                // OnRequest passes the host here, not the full URL, so the parameter holds
                // something like "example.com".
                UrlCheckDto checkUrl = await _apiService.GetAiPhishing(companyApiKey, url, companyName, systemInfo);
                if (checkUrl != null)
                {
                    // The bound properties are updated on whichever thread handled the request.
                    Url = checkUrl.url;
                    Domain = checkUrl.domain;
                    DomainAccuracy = checkUrl.domain_accuracy;
                    DomainPhishing = checkUrl.domain_phishing;
                    DomainPhishingAccuracy = checkUrl.domain_phishing_accuracy;
                    MainCategory = checkUrl.main_category;
                    SubCategory = checkUrl.sub_category;
                    // Both fields must match exactly. For example, domain "bad" with
                    // domain_phishing "clean" is not blocked and ends up whitelisted.
                    if (checkUrl.domain == "bad" && checkUrl.domain_phishing == "phishing")
                    {
                        return true;
                    }
                    
                    // A clean result is stored in the user file and in memory, so later requests
                    // for this host return at the user-whitelist step without calling the API.
                    WhiteListFile.SaveItemToUserWhitelist(url, "url");
                    rwLock.EnterWriteLock();
                    try
                    {
                        userWhiteList.Add(url);
                    }
                    finally
                    {
                        rwLock.ExitWriteLock();
                    }
                    return false;

                }
                else
                {
                    // With no answer, the host is neither blocked nor whitelisted, so the next
                    // request checks it again.
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors allow the request through and are reported through Status and the log.
                Status = $"Error checking URL {url}: " + ex.Message;
                SelmeNix.Utils.Logger.Log($"Function: UrlCheckerModel.CheckUrl - Error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Every second, on a thread-pool thread, the system proxy is set to ProxyServerAddress
        /// again, which restores it if something else has changed it.
        /// </summary>
        private void StartProxyMonitor()
        {
            _proxyMonitorTimer = new System.Timers.Timer(1000);
            _proxyMonitorTimer.Elapsed += (sender, args) => { SetProxy(enable: true); };
            _proxyMonitorTimer.Start();
        }

        /// <summary>
        /// Safe to call repeatedly: it does nothing when no timer exists, and it clears the field
        /// so that a later StartProxyMonitor creates a new timer.
        /// </summary>
        private void StopProxyMonitor()
        {
            if (_proxyMonitorTimer != null)
            {
                _proxyMonitorTimer.Stop();
                _proxyMonitorTimer.Dispose();
                _proxyMonitorTimer = null;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed, although the
        /// setters here pass nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
