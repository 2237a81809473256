/*
 * Keeps the endpoint agent in touch with the API service and updates it when allowed. A one-shot
 * timer is re-armed on every tick, so a ping goes out every 15 minutes. Auto-update runs at
 * start-up and on the tick that lands in the 15:00 window, but only when the server's feature
 * flags allow it. The one ApiService passed in is shared by pings, flag lookups and the update
 * step.
 */
using SelmeNix.Utils;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace SelmeNix.Services
{
    internal class AgentService
    {
        private readonly ApiService apiService;

        /// <summary>
        /// 900000 ms is 15 × 60 × 1000, so 15 minutes between pings.
        /// </summary>
        private static int timeInterval = 900000; // 15 mins
        private System.Timers.Timer timer = new System.Timers.Timer(timeInterval);

        public AgentService(ApiService apiService)
        {
            timer.Elapsed += new ElapsedEventHandler(OnElapsed);
            // One-shot, so OnElapsed must call Start again; each tick schedules the next one.
            timer.AutoReset = false;
            this.apiService = apiService;
        }

        /// <summary>
        /// Defaults to true: a null list or a list with no "auto-update" entry leaves updates on.
        /// Only the first such entry is read, and only an exact, case-sensitive "on" in Field1
        /// keeps them on; any other value turns them off.
        /// </summary>
        private async Task<bool> GetAutoUpdateStatus()
        {
            var features = await apiService.GetFeatureStatusesAsyncSaas("application");
            if (features != null)
            {
                foreach (var feature in features)
                {
                    if (feature.Feature_Name == "auto-update")
                    {
                        if (feature.Field1 == "on")
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// The timer starts first, so its first tick comes 15 minutes after start-up; the ping and
        /// update check here cover start-up itself.
        /// </summary>
        public async void InitSchedule()
        {
            timer.Start();
            UpdateEndpointAgent();

            // auto update agent
            if (await GetAutoUpdateStatus())
            {
               
                UpdateVersion();  
         
            }
        }
 
        private async void OnElapsed(object? sender, ElapsedEventArgs e)
        {
            timer.Start();
            UpdateEndpointAgent();


            // With a 15-minute period, about one tick falls between 15:00 and 15:14 local time, so
            // the update check runs about once a day.
            DateTime timeNow = DateTime.Now;


            // auto update agent if 3PM
            if ((timeNow.Hour == 15 ) && (timeNow.Minute >= 0 && timeNow.Minute < 15))
            {
                
                if (await GetAutoUpdateStatus())
                {
                    UpdateVersion();
                }
            }

        }

        private async Task<bool> UpdateEndpointAgent()
        {
            return await apiService.AgentPingSaas();
        }


        private async Task<bool> UpdateVersion()
        {
            UpdateService u = new UpdateService();
            await u.UpdateAgentVersion(apiService);
            return true;
        }

    }
}
