/*
 * Builds the agent's object graph and starts and stops it with the host. One settings object,
 * configuration manager, storage and SNMP client are shared by the discovery, polling and report
 * schedulers. The schedulers begin work only once the configuration manager announces a loaded
 * location.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AgentCore.AutoUpdater;
using AgentCore.Data.Remote;
using AgentCore.SnmpService.FeatureFlagging;
using AgentCore.SnmpService.Manager;
using Microsoft.Extensions.Hosting;

namespace AgentCore.SnmpService
{
    public class Bootstrapper
    {
        public Bootstrapper(CompositeFeatureProfile featureProfile)
        {
        }

        public AgentApplication BuildApplication(string dataDirectory)
        {
            // This does nothing when the directory already exists, so it can run on every start.
            Directory.CreateDirectory(dataDirectory);
            return new AgentApplication(dataDirectory);
        }
    }

    public class AgentApplication : IHostedService
    {
        public AgentApplication(string dataDirectory)
        {
            // The settings file path comes from SystemSettings, not from dataDirectory; only the
            // database lives under the given directory.
            EnvironmentSettings = new EnvironmentSettings(SystemSettings.ConfigurationFilePath);
            ConfigManager = new ConfigManager(EnvironmentSettings);
            DiscoveriesStorage = new DiscoveriesStorage(Path.Combine(dataDirectory, "poll.db"));
            var snmpClient = new SnmpClient(EnvironmentSettings);
            DiscoveryScheduler = new RestartDiscoveryWhenLocationsSettingsChanges(ConfigManager, snmpClient, DiscoveriesStorage);
            PollingScheduler = new RestartPollingWhenLocationsSettingsChanges(ConfigManager, snmpClient, DiscoveriesStorage);
            ReportsSender = new ReportsSender(EnvironmentSettings, ConfigManager, DiscoveriesStorage);
        }

        public EnvironmentSettings EnvironmentSettings { get; }
        public ConfigManager ConfigManager { get; }
        public DiscoveriesStorage DiscoveriesStorage { get; }
        public RestartDiscoveryWhenLocationsSettingsChanges DiscoveryScheduler { get; }
        public RestartPollingWhenLocationsSettingsChanges PollingScheduler { get; }
        public ReportsSender ReportsSender { get; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The schedulers subscribe before the reload so that the first LocationSettingsChanged
            // reaches all three. The reload runs on the thread pool so that host start does not
            // wait on the network.
            DiscoveryScheduler.Start();
            PollingScheduler.Start();
            ReportsSender.Start();
            Task.Run(ConfigManager.ForceReload);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            DiscoveryScheduler.Stop();
            PollingScheduler.Stop();
            ReportsSender.Stop();
            // The database is closed only after the schedulers' timers are disposed.
            DiscoveriesStorage.Close();
            return Task.CompletedTask;
        }
    }
}
