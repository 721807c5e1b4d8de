/*
 * Exposes the agent's authenticated api/ endpoints for changing settings, reading status, fetching
 * logs and forcing a configuration reload. Every settings change follows one pattern: deep-copy
 * the current AgentSettings by serializing and deserializing it through JSON, change the copy, and
 * pass it to IEnvironmentSettings.TryChangeSettings, so the live settings object is never edited
 * in place. The read endpoints build DTOs from the injected reports sender, discovery storage,
 * config manager and the discovery and polling schedulers, all resolved from the application built
 * in Startup. The log endpoints read files matching Agent.Service.log* from the directory held in
 * the log4net DataDir global property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using log4net;
using log4net.Util;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using AgentCore.Data.Remote;
using AgentCore.SnmpService;
using AgentCore.SnmpService.Manager;
using System.IO.Compression;
using Agent.Main.App;
using AgentCore.AutoUpdater;


namespace Agent.Main.Controllers
{
    /// <summary>
    /// Applies to every action; with the cookie handler set up in Startup, an unauthenticated api/
    /// request gets a 401 instead of a redirect.
    /// </summary>
    [Authorize]
    public class ApiController : Controller
    {
        private readonly IEnvironmentSettings _environmentSettings;
        private readonly IReportsSender _reportsSender;
        private readonly IDiscoveriesStorage _discoveriesStorage;
        private readonly IConfigManager _configManager;
        private readonly RestartDiscoveryWhenLocationsSettingsChanges _discoveryScheduler;
        private readonly RestartPollingWhenLocationsSettingsChanges _pollingScheduler;


        public ApiController(IEnvironmentSettings environmentSettings, IReportsSender reportsSender, IDiscoveriesStorage discoveriesStorage,
            IConfigManager configManager, RestartDiscoveryWhenLocationsSettingsChanges discoveryScheduler, RestartPollingWhenLocationsSettingsChanges pollingScheduler
        )
        {
            _environmentSettings = environmentSettings;
            _reportsSender = reportsSender;
            _discoveriesStorage = discoveriesStorage;
            _configManager = configManager;
            _discoveryScheduler = discoveryScheduler;
            _pollingScheduler = pollingScheduler;
        }

        [HttpPost]
        [Route("api/password")]
        public async Task<IActionResult> PostPassword([FromBody]string password)
        {
            // HashPassword is only called for non-empty input; a null or empty body stores an
            // empty string instead of a hash.
            var passwordHash = !string.IsNullOrEmpty(password)
                ? AuthController.HashPassword(password)
                : "";

            // The JSON round-trip gives an independent copy, so the edits below reach the settings
            // only through TryChangeSettings.
            var newSettings = JsonConvert.DeserializeObject<AgentSettings>(JsonConvert.SerializeObject(_environmentSettings.Settings));
            newSettings.Password = passwordHash;

            await _environmentSettings.TryChangeSettings(newSettings);
            // Clears the caller's auth cookie after the password change, so the caller has to
            // authenticate again.
            await HttpContext.SignOutAsync();

            return Ok();
        }

        [HttpPost]
        [Route("api/advancedSettings")]
        public IActionResult PostAdvancedSettings([FromBody]AdvancedSettings advancedSettings)
        {
            var newSettings = JsonConvert.DeserializeObject<AgentSettings>(JsonConvert.SerializeObject(_environmentSettings.Settings));
            if (advancedSettings != null && !string.IsNullOrWhiteSpace(advancedSettings.Server))
            {
                newSettings.Connection.Proxy.HttpProxy(new Uri(advancedSettings.Server));
                newSettings.Connection.Proxy.WithAuthentication(advancedSettings.User, advancedSettings.ProxyPassword,
                    advancedSettings.Server);
            }
            else
            {
                newSettings.Connection.Proxy.NoProxy();
            }

            _environmentSettings.TryChangeSettings(newSettings);

            return Ok();
        }

        [HttpPost]
        [Route("api/snmpSettings")]
        public IActionResult PostSnmpSettings([FromBody] SnmpSettings snmpSettings)
        {
            var newSettings = JsonConvert.DeserializeObject<AgentSettings>(JsonConvert.SerializeObject(_environmentSettings.Settings));

            // These three fields are always overwritten, even with null, while each password
            // changes only when its matching Change flag is set.
            newSettings.UsmUsername = snmpSettings.UsmUsername;
            newSettings.ContextName = snmpSettings.ContextName;
            newSettings.Communities = snmpSettings.Communities;

            // With the flag set, a non-null password is stored as XorEnc output with a fresh salt
            // sized to its length (a 6-character password gets CreateSalt(6)), and a null password
            // clears both hash and salt. With the flag clear, the values carried over in the copy
            // are kept.
            if (snmpSettings.UsmAuthPasswordChange)
            {
                if (snmpSettings.UsmAuthPassword != null)
                {
                    var salt = XorEncoding.CreateSalt(snmpSettings.UsmAuthPassword.Length);
                    newSettings.UsmAuthPasswordHash = XorEncoding.XorEnc(snmpSettings.UsmAuthPassword, salt, 0xb7);
                    newSettings.UsmAuthPasswordSalt = salt;
                }
                else
                {
                    newSettings.UsmAuthPasswordHash = null;
                    newSettings.UsmAuthPasswordSalt = null;
                }
            }

            // Same rules as for the auth password, applied to the priv hash and salt.
            if (snmpSettings.UsmPrivPasswordChange)
            {
                if (snmpSettings.UsmPrivPassword != null)
                {
                    var salt = XorEncoding.CreateSalt(snmpSettings.UsmPrivPassword.Length);
                    newSettings.UsmPrivPasswordHash = XorEncoding.XorEnc(snmpSettings.UsmPrivPassword, salt, 0xb7);
                    newSettings.UsmPrivPasswordSalt = salt;
                }
                else
                {
                    newSettings.UsmPrivPasswordHash = null;
                    newSettings.UsmPrivPasswordSalt = null;
                }
            }

            _environmentSettings.TryChangeSettings(newSettings);

            return Ok();
        }

        [HttpPost]
        [Route("api/settings/save")]
        public IActionResult PostSaveSetting([FromBody]SaveSettingDto req)
        {
            // A null body throws on req.Name below, before any settings are touched.
            var newSettings = JsonConvert.DeserializeObject<AgentSettings>(JsonConvert.SerializeObject(_environmentSettings.Settings));

            var settingName = req.Name;
            var settingValue = req.Value;

            // Only these four names are recognised. Any other name leaves the copy unchanged, yet
            // it is still passed to TryChangeSettings. bool.Parse accepts "true" or "false" in any
            // case, and a malformed or null value throws before anything is saved.
            if (settingName == "useGrpc")
            {
                newSettings.Connection.UseGrpc = bool.Parse(settingValue);
            }
            if (settingName == "useSsl")
            {
                newSettings.Connection.UseSSL = bool.Parse(settingValue);
            }
            if (settingName == "listenOnUrls")
            {
                newSettings.ListenOnUrls = settingValue;
            }
            if (settingName == "locationId")
            {
                // Must be a Guid string; anything else throws FormatException.
                newSettings.Connection.LocationId = Guid.Parse(settingValue);
            }

            _environmentSettings.TryChangeSettings(newSettings);

            return Ok();
        }

        [HttpGet]
        [Route("api/settings")]
        public SettingsDto GetSettings()
        {
            var agentSettings = _environmentSettings.Settings;

            // With no proxy, the proxy fields come back null; a missing LocationId is reported as
            // Guid.Empty; the names are null when the config manager has no Location. The cast to
            // IConfigurationStatusTracker throws InvalidCastException if the registered manager
            // does not implement it.
            return new SettingsDto
            {
                Server = agentSettings.Connection.Proxy?.ProxyUri?.ToString(),
                LocationId = agentSettings.Connection.LocationId ?? Guid.Empty,
                ProxyPassword = agentSettings.Connection.Proxy?.Password,
                User = agentSettings.Connection.Proxy?.Username,
                UseSsl = agentSettings.Connection.UseSSL,
                LastReportSentAt = _reportsSender.GetStatus().LastReportAt,
                DevicesFound = _discoveriesStorage.GetAllDiscoveredPrintersCount(),
                ListenOnUrls = agentSettings.ListenOnUrls,
                UseGrpc = agentSettings.Connection.UseGrpc,
                UsmUsername = agentSettings.UsmUsername,
                ContextName = agentSettings.ContextName,
                Communities = agentSettings.Communities,
                DataCollectorName = _configManager.Location?.Name,
                AccountName = _configManager.Location?.Company?.Name,
                LocationConfigStatus = ((IConfigurationStatusTracker)_configManager).GetConfigurationStatus().ToString()
            };
        }

        [HttpGet]
        [Route("api/reportStatus")]
        public ReportStatusDto GetReportStatus()
        {
            // All fields come from a single GetStatus result.
            var status = _reportsSender.GetStatus();
            return new ReportStatusDto
            {
                IsBusy = status.IsBusy,
                LastReportAt = status.LastReportAt,
                NextReportAt = status.NextAt,
                PreviousReportStatus = status.PreviousReportStatus,
                PreviousReportSuccess = status.PreviousReportSuccess,
            };
        }

        [HttpGet]
        [Route("api/discoveryStatus")]
        public DiscoveryStatusDto GetDiscoveryStatus()
        {
            // GetCurrent is called on every request, so the status is that of whichever instance
            // the scheduler returns at that moment.
            var status = _discoveryScheduler.GetCurrent().GetStatus();

            return new DiscoveryStatusDto
            {
                IsRunning = status.IsRunning,
                NextRunAt = status.NextRunAt,
                PreviousRunAt = status.PreviousRunAt,
                Status = status.Status,
            };
        }

        [HttpGet]
        [Route("api/pollingStatus")]
        public DiscoveryStatusDto GetPollingStatus()
        {
            // Reuses DiscoveryStatusDto because the polling status is mapped through the same four
            // fields.
            var status = _pollingScheduler.GetCurrent().GetStatus();

            return new DiscoveryStatusDto
            {
                IsRunning = status.IsRunning,
                NextRunAt = status.NextRunAt,
                PreviousRunAt = status.PreviousRunAt,
                Status = status.Status,
            };
        }

        [HttpGet]
        [Route("api/version")]
        public VersionDto GetVersion()
        {
            return new VersionDto
            {
                Platform = SystemSettings.Platform.ToString(),
                AgentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
        }

        [HttpGet]
        [Route("api/logs")]
        public async Task<LogsDto> GetLogs()
        {
            // Passed to LockedFileReader as 65536; DownloadAllLogs passes null in its place.
            const int bufferSize = 64 * 1024;

            // Startup.ConfigureServices sets this property; if it is missing, ToString on null
            // throws.
            var dataDir = GlobalContext.Properties["DataDir"].ToString();
            // The wildcard also matches rolled files such as Agent.Service.log.1, and the results
            // are not sorted.
            var files = Directory.EnumerateFiles(dataDir, "Agent.Service.log*");
            var logfiles = new List<LogFileDto>();
            foreach (var filename in files)
            {
                var content = await LockedFileReader.ReadFileAsync(filename, bufferSize);
                logfiles.Add(new LogFileDto { Filename = Path.GetFileName(filename), Content = content });
            }

            return new LogsDto
            {
                Logfiles = logfiles.ToArray()
            };
        }

        [HttpGet]
        [Route("api/logs/downloadAll")]
        public async Task<IActionResult> DownloadAllLogs()
        {
            var dataDir = GlobalContext.Properties["DataDir"].ToString();
            var files = Directory.EnumerateFiles(dataDir, "Agent.Service.log*");

            using (var memoryStream = new MemoryStream())
            {
                // leaveOpen is true so memoryStream is still usable after the archive is disposed.
                // Disposing the archive at the end of this block writes the zip directory, which
                // is why ToArray comes after it.
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    foreach (var filename in files)
                    {
                        var content = await LockedFileReader.ReadFileAsync(filename, null);
                        var fileArchive = archive.CreateEntry(Path.GetFileName(filename));

                        // Each entry stream is closed before the next entry is created, because a
                        // ZipArchive in Create mode writes only one entry at a time.
                        using (var entryStream = fileArchive.Open())
                        await using (var sw = new StreamWriter(entryStream))
                        {
                            await sw.WriteAsync(content);
                        }
                    }   
                }

                // The whole archive is held in memory. The file name embeds LocationId, and a null
                // LocationId interpolates as empty text.
                return File(memoryStream.ToArray(), "application/zip", $"valrevelAgentLogs-{_environmentSettings.Settings.Connection.LocationId}.zip");
            }
        }

        [HttpGet]
        [Route("api/logs/{filename}/download")]
        public IActionResult DownloadLog(string filename)
        {
            var dataDir = GlobalContext.Properties["DataDir"].ToString();
            // Path.GetFileName keeps only the last segment of the route value, so the file is
            // always looked up directly in DataDir. FileShare.ReadWrite lets a log that is still
            // being written be opened, and a missing file throws FileNotFoundException.
            var content = new FileStream(Path.Combine(dataDir, Path.GetFileName(filename)), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // The stream is handed to the result, which disposes it after sending.
            return File(content, "text/plain", filename);
        }

        [HttpPost]
        [Route("api/forceReload")]
        public IActionResult PostForceReload()
        {
            _configManager.ForceReload();

            return Ok();
        }
    }

    /// <summary>
    /// Shared by the discovery and polling status endpoints.
    /// </summary>
    public class DiscoveryStatusDto
    {
        public bool IsRunning { get; set; }
        public DateTime? NextRunAt { get; set; }
        public DateTime? PreviousRunAt { get; set; }
        public string Status { get; set; }
    }

    public class AdvancedSettings
    {
        public string Server { get; set; }
        public string User { get; set; }
        public string ProxyPassword { get; set; }
    }

    /// <summary>
    /// The Change flags keep "leave unchanged" apart from "clear": with a flag set, a null password
    /// clears the stored hash and salt.
    /// </summary>
    public class SnmpSettings
    {
        public string UsmUsername { get; set; }
        public string UsmAuthPassword { get; set; }
        public string UsmPrivPassword { get; set; }
        public bool UsmAuthPasswordChange { get; set; }
        public bool UsmPrivPasswordChange { get; set; }
        public string ContextName { get; set; }
        public string Communities { get; set; }
    }

    public class LogsDto
    {
        public LogFileDto[] Logfiles { get; set; }
    }

    public class LogFileDto
    {
        public string Filename { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// LocationId is non-nullable here; GetSettings maps a missing value to Guid.Empty.
    /// </summary>
    public class SettingsDto
    {
        public string Server { get; set; }
        public string User { get; set; }
        public string ProxyPassword { get; set; }
        public bool UseSsl { get; set; }
        public Guid LocationId { get; set; }
        public DateTime? LastReportSentAt { get; set; }
        public int DevicesFound { get; set; }
        public string ListenOnUrls { get; set; }
        public bool UseGrpc { get; set; }
        public string UsmUsername { get; set; }
        public string DataCollectorName { get; set; }
        public string AccountName { get; set; }
        public string LocationConfigStatus { get; set; }
        public string ContextName { get; set; }
        public string Communities { get; set; }
    }

    public class VersionDto
    {
        public string AgentVersion { get; set; }
        public string Platform { get; set; }
    }

    public class ReportStatusDto
    {
        public DateTime? LastReportAt { get; set; }
        public bool IsBusy { get; set; }
        public string PreviousReportStatus { get; set; }
        public DateTime? NextReportAt { get; set; }
        public bool PreviousReportSuccess { get; set; }
    }

    /// <summary>
    /// Name is matched exactly against useGrpc, useSsl, listenOnUrls or locationId, and Value is
    /// text that PostSaveSetting parses for that name.
    /// </summary>
    public class SaveSettingDto
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
