/*
 * Loads the configured location from the remote server and tells subscribers when its scheduling
 * settings change. ForceReload fetches locations/{LocationId}, stores the result as Location and
 * sets a status that callers can query. The schedulers subscribe to LocationSettingsChanged and
 * rebuild themselves from Location when it fires.
 */
using System;
using AgentCore.Data.Remote;
using log4net;
using Newtonsoft.Json;

namespace AgentCore.SnmpService.Manager
{
    public enum ConfigurationStatus
    {
        NoLocationSet,
        Loaded,
        LoadingFailed
    }

    public interface IConfigurationStatusTracker
    {
        ConfigurationStatus GetConfigurationStatus();
    }

    public interface IConfigManager
    {
        Location Location { get; }
        event Action LocationSettingsChanged;
        void ForceReload();
    }

    public class ConfigManager : IConfigManager, IConfigurationStatusTracker
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ConfigManager));
        private readonly IEnvironmentSettings _environmentSettings;
        private readonly object _lock = new object();
        private ConfigurationStatus _status = ConfigurationStatus.NoLocationSet;

        public ConfigManager(IEnvironmentSettings environmentSettings)
        {
            _environmentSettings = environmentSettings;
        }

        public Location Location { get; private set; }

        public event Action LocationSettingsChanged;

        public ConfigurationStatus GetConfigurationStatus() => _status;

        public void ForceReload()
        {
            // The lock serialises reloads. Because the event fires inside it, scheduler restarts
            // finish before another reload can start.
            lock (_lock)
            {
                var connection = _environmentSettings.Settings.Connection;
                if (connection.LocationId == null)
                {
                    // Location keeps whatever was loaded earlier; only the status changes.
                    _status = ConfigurationStatus.NoLocationSet;
                    return;
                }
                try
                {
                    using var client = connection.CreateHttpClient();
                    var location = JsonConvert.DeserializeObject<Location>(client.GetStringAsync("locations/" + connection.LocationId).Result);
                    // Only ranges and intervals count, so a new name or company updates Location
                    // without restarting the schedulers. On the first load the old tuple is all
                    // nulls, so the event fires.
                    var changed = !Equals(SettingsOf(Location), SettingsOf(location));
                    Location = location;
                    _status = ConfigurationStatus.Loaded;
                    _log.Info("Loaded location " + location.Name);
                    if (changed)
                    {
                        LocationSettingsChanged?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Could not load location " + connection.LocationId, e);
                    // Location keeps its previous value, so the schedulers carry on with the last
                    // loaded settings.
                    _status = ConfigurationStatus.LoadingFailed;
                }
            }
        }

        /// <summary>
        /// Value tuples compare field by field, so two locations with equal ranges and intervals
        /// compare equal.
        /// </summary>
        private static object SettingsOf(Location location) =>
            (location?.IpRanges, location?.DiscoveryIntervalSeconds, location?.PollingIntervalSeconds, location?.ReportIntervalSeconds);
    }

    public class Location
    {
        public string Name { get; set; }
        public Company Company { get; set; }
        // Such as "192.168.1.10-192.168.1.60,192.168.2.1"
        public string IpRanges { get; set; }
        public int DiscoveryIntervalSeconds { get; set; }
        public int PollingIntervalSeconds { get; set; }
        public int ReportIntervalSeconds { get; set; }
    }

    public class Company
    {
        public string Name { get; set; }
    }
}
