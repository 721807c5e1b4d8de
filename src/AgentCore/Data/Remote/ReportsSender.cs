/*
 * Sends stored page counter readings to the remote server on the location's report interval, and
 * exposes the current scheduler's state as a report status. The job reads the connection settings
 * on each run, so a changed server, SSL flag or proxy applies from the next report. The location
 * itself supplies only the interval.
 */
using System;
using System.Net.Http;
using System.Text;
using AgentCore.SnmpService;
using AgentCore.SnmpService.Manager;
using Newtonsoft.Json;

namespace AgentCore.Data.Remote
{
    public class ReportStatus
    {
        public bool IsBusy { get; set; }
        public DateTime? LastReportAt { get; set; }
        public DateTime? NextAt { get; set; }
        public string PreviousReportStatus { get; set; }
        public bool PreviousReportSuccess { get; set; }
    }

    public interface IReportsSender
    {
        ReportStatus GetStatus();
    }

    public class ReportsSender : RestartWhenLocationsSettingsChanges, IReportsSender
    {
        public ReportsSender(IEnvironmentSettings environmentSettings, IConfigManager configManager, IDiscoveriesStorage discoveriesStorage)
            : base(configManager, location => location.ReportIntervalSeconds, location => Send(environmentSettings.Settings.Connection, discoveriesStorage))
        {
        }

        /// <summary>
        /// Reads whichever scheduler is current at this moment; before any location loads, that is
        /// the placeholder, which never runs.
        /// </summary>
        public ReportStatus GetStatus()
        {
            var scheduler = GetCurrent();
            return new ReportStatus
            {
                IsBusy = scheduler.IsRunning,
                LastReportAt = scheduler.LastSuccessAt,
                NextAt = scheduler.NextRunAt,
                PreviousReportStatus = scheduler.Status,
                PreviousReportSuccess = scheduler.PreviousRunSucceeded
            };
        }

        private static string Send(ConnectionSettings connection, IDiscoveriesStorage discoveriesStorage)
        {
            var readings = discoveriesStorage.GetUnsentReadings();
            using var client = connection.CreateHttpClient();
            var content = new StringContent(JsonConvert.SerializeObject(readings), Encoding.UTF8, "application/json");
            // A non-success status throws before MarkSent, so the same readings stay unsent and
            // are posted again on the next run. Scheduler records the exception as a failed
            // status.
            client.PostAsync("locations/" + connection.LocationId + "/reports", content).Result.EnsureSuccessStatusCode();
            discoveriesStorage.MarkSent(readings);
            return $"Sent {readings.Count} readings";
        }
    }
}
