/*
 * Starts the tray agent in a fixed order: the licence read from disk, a refreshed token, the agent
 * schedule, then each protection whose cloud feature reads "on". At exit it stops those
 * protections and the logger. The four fields stay null unless their feature was on, which is why
 * OnExit calls each stop through ?. A failed licence read is logged and shuts the app down before
 * any cloud call. Features start one after another, each awaiting its list loads before it starts,
 * so a slow load delays every later feature.
 */
using System.Windows;
using SelmeNix.Models;
using SelmeNix.Services;
using SelmeNix.Utils;
using SelmeNix.ViewModels;

namespace SelmeNix
{
    /// <summary>
    /// The tray agent: no main window. Startup reads the licence, refreshes its token, starts the
    /// agent schedule and each protection the cloud has switched on; exit stops them.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private UrlCheckerModel urlChecker;
        private ExeFileCheckerModel exeFileChecker;
        private DownloadCheckerModel downloadChecker;
        private SysmonModel sysmon;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // NotifyIcon opens logo.ico by a relative path.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            LicenseDto license;
            try
            {
                license = LicenseService.GetLicense();
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: App.OnStartup - Error: {ex}");
                Shutdown();
                return;
            }

            var apiService = new ApiService(license.accessToken);
            // ReAuthen gives an empty string for a denied refresh, and then the licence's own
            // access token stays in use.
            string token = await apiService.ReAuthen(license.username);
            if (!string.IsNullOrEmpty(token))
            {
                apiService.SetToken(token);
            }
            new AgentService(apiService).InitSchedule();

            var features = await apiService.GetFeatureStatusesAsync("application", Systems.GetPcId());
            // A null list, which GetFeatureStatusesAsync returns on a server error, starts no
            // protection. An empty server answer still comes back filled with the four features
            // on.
            foreach (var feature in features ?? new List<ApiService.FeatureItem>())
            {
                // Only the exact string "on" starts a feature, and feature names the switch
                // doesn't know fall through without effect.
                if (feature.Field1 != "on")
                {
                    continue;
                }
                switch (feature.Feature_Name)
                {
                    case "end-point":
                        urlChecker = new UrlCheckerModel(license.companyName, apiService);
                        await urlChecker.LoadWhitelist();
                        await urlChecker.LoadBlacklist();
                        await urlChecker.StartProcess();
                        break;
                    case "execute-file":
                        exeFileChecker = new ExeFileCheckerModel(license.companyName, apiService);
                        await exeFileChecker.LoadWhitelist();
                        await exeFileChecker.LoadBlacklist();
                        await exeFileChecker.StartProcessChecking();
                        break;
                    case "anti-virus":
                        downloadChecker = new DownloadCheckerModel(license.companyName, apiService);
                        await downloadChecker.LoadWhitelist();
                        await downloadChecker.StartProcessChecking();
                        break;
                    case "llm-behavior":
                        sysmon = new SysmonModel(license.companyName, apiService);
                        await sysmon.LoadWhitelist();
                        await sysmon.StartProcess();
                        break;
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            urlChecker?.StopProcess();
            exeFileChecker?.StopProcessChecking();
            downloadChecker?.StopProcessChecking();
            sysmon?.StopProcess();
            Logger.StopLogging();
            base.OnExit(e);
        }
    }
}
