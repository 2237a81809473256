using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SelmeNix.Models;
using SelmeNix.Utils;
using UninstallSelmeNix_WPF.Core;

namespace SelmeNix.Services
{
    /// <summary>
    /// Puts a newer agent version in place: downloads its zip (Files/ and UpdateSupport/) under
    /// Versions, extracts it beside the zip and starts the updater, which copies it over the install
    /// folder and restarts the agent.
    /// </summary>
    internal class UpdateService
    {
        public async Task UpdateAgentVersion(ApiService apiService)
        {
            try
            {
                AgentVersionInfoDto latest = await apiService.GetLatestVersionInfoAsync("application");
                if (latest == null || Version.Parse(latest.version) <= Version.Parse(Const.version))
                {
                    return;
                }

                string versionsPath = Path.Combine(Const.installPath, "Versions");
                Directory.CreateDirectory(versionsPath);
                string zipPath = Path.Combine(versionsPath, latest.version + ".zip");
                await InstallPackage.DownloadFileAsync(latest.download_url, zipPath);
                string error = InstallPackage.ExtractZipFile(zipPath, Path.Combine(versionsPath, latest.version));
                if (error != "")
                {
                    Logger.Log($"Function: UpdateService.UpdateAgentVersion - Error: {error}");
                    return;
                }

                string supportFile = string.IsNullOrEmpty(latest.update_support) ? "none" : latest.update_support;
                Process.Start(Path.Combine(Const.installPath, "Updater.exe"), new[] { Const.programName, latest.version, supportFile });
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: UpdateService.UpdateAgentVersion - Error: {ex}");
            }
        }
    }
}
