/*
 * Runs a hosted loop that sleeps until the next configured sync time. It then resolves the sync
 * service for the configured SMS inside a fresh DI scope and runs it. Settings are read through
 * IOptionsMonitor on every pass, so changed times or a changed SMS choice take effect from the
 * next cycle. A failed sync is logged and the loop carries on, repeating until the stopping token
 * is cancelled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

using System;
using System.Threading;
using System.Threading.Tasks;

using torveDex.Data;

namespace torveDex.Services
{
    public class ScheduleService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISyncLoggingService _logging;
        private readonly IOptionsMonitor<Settings> _settings;

        public ScheduleService(IServiceProvider serviceProvider, ISyncLoggingService logging, IOptionsMonitor<Settings> settings)
        {
            _serviceProvider = serviceProvider;
            _logging = logging;
            _settings = settings;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            do
            {
                // The wait is recomputed each pass, so a slot that has just run is already in the
                // past and the next slot is picked.
                TimeSpan wait = getWaitTime();

                DateTime nextrun = DateTime.Now + wait;
                _logging.Log(Level.Debug, $"Next Sync will run in {wait.ToString("hh\\:mm\\:ss")} at {nextrun.ToString("dd/MM/yyyy")} {nextrun.ToShortTimeString()}");
                // Cancelling the token ends the delay with an exception, so the sync below does
                // not run.
                await Task.Delay(wait, stoppingToken);

                try
                {
                    // A new scope per run gives the API services a fresh set of scoped
                    // dependencies, disposed when the iteration ends.
                    using var scope = _serviceProvider.CreateScope();
                    // Any other SMS value makes the run a no-op, and the loop simply waits for the
                    // next slot.
                    if (_settings.CurrentValue.Service.SMS == Settings.SMS.WONDE)
                    {
                        IWondeApiService wondeApiService = scope.ServiceProvider.GetRequiredService<IWondeApiService>();
                        _logging.Log(Level.Info, "Running Scheduled Sync for Wonde");
                        await wondeApiService.RunSyncAsync();
                    }
                    else if (_settings.CurrentValue.Service.SMS == Settings.SMS.HELIX)
                    {
                        IHelixApiService apiService = scope.ServiceProvider.GetRequiredService<IHelixApiService>();
                        _logging.Log(Level.Info, "Running Scheduled Sync for Helix");
                        await apiService.RunSyncAsync();
                    }
                }
                catch (System.Exception ex)
                {
                    _logging.Log(Level.Error, "Error While Executing Scheduled Sync: " + ex.Message);
                }
            }
            while (!stoppingToken.IsCancellationRequested);
        }

        /// <summary>
        /// Picks the next run: the main SyncTime if it is still ahead today, otherwise the first
        /// AdditionalSyncTimes entry, in list order, that is still ahead today, otherwise the main
        /// SyncTime tomorrow. With SyncTime 02:00 and extra times [18:00], at 14:30 the wait is
        /// 3h30m; at 19:00 it runs to 02:00 tomorrow, 7h.
        /// </summary>
        private TimeSpan getWaitTime()
        {
            int hour = _settings.CurrentValue.Service.SyncTime.Hour;
            int minute = _settings.CurrentValue.Service.SyncTime.Minute;
            int second = _settings.CurrentValue.Service.SyncTime.Second;

            // Only hour, minute and second are kept, so any sub-second part of the setting is
            // dropped.
            TimeSpan nxtrun = new TimeSpan(hour, minute, second);

            // run later today ... 
            if (DateTime.Now.TimeOfDay < nxtrun)
            {
                return nxtrun - DateTime.Now.TimeOfDay;
            }

            if (_settings.CurrentValue.Service.AdditionalSyncTimes != null && _settings.CurrentValue.Service.AdditionalSyncTimes.Count > 0)
            {
                foreach (TimeOnly time in _settings.CurrentValue.Service.AdditionalSyncTimes)
                {
                    int addhour = time.Hour;
                    int addminute = time.Minute;
                    int addsecond = time.Second;

                    TimeSpan addnxtrun = new TimeSpan(addhour, addminute, addsecond);

                    // run later today ... 
                    if (DateTime.Now.TimeOfDay < addnxtrun)
                    {
                        return addnxtrun - DateTime.Now.TimeOfDay;
                    }
                }
            }

            DateTime tomorrow = DateTime.Now.AddDays(1);
            // Built from tomorrow's date, so the end of a month or year rolls over correctly.
            DateTime next = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, nxtrun.Hours, nxtrun.Minutes, nxtrun.Seconds);

            return next - DateTime.Now;
        }
    }
}
