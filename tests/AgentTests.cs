/*
 * Integration tests that run the agent against a remote server stub inside one process. The static
 * constructor starts the stub and the agent host once, pointing both at a temporary data directory
 * through AGENT_DATA_DIR. Every test shares that host, so the instance constructor resets sign-in,
 * SNMP community, SSL, location and loaded configuration before each test. Tests that change the
 * password or proxy put it back at their end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agent.Main;
using AgentCore.AutoUpdater;
using AgentCore.SnmpService.Manager;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    public class AgentTests
    {
        private const string LocationId = "6f1c2e0a-4b7d-4c1e-9a51-2d8e3f4a5b6c";
        /// <summary>
        /// Static field initialisers run before the static constructor, so the directory exists
        /// when it is handed to the stub.
        /// </summary>
        private static readonly string _dataDir = Directory.CreateTempSubdirectory().FullName;
        private static readonly string _server;
        private static readonly HttpClient _client;

        static AgentTests()
        {
            var server = RemoteServerStub.RemoteServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--DataDir", _dataDir });
            server.StartAsync().Wait();
            _server = new Uri(server.Urls.First()).Authority;
            WriteLocation("Head office", 1);
            // This is set before the config file is written and the host is built, so
            // SystemSettings resolves every path inside the temporary directory.
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", _dataDir);
            File.WriteAllText(SystemSettings.ConfigurationFilePath,
                $"{{ \"ListenOnUrls\": \"http://127.0.0.1:0\", \"Connection\": {{ \"ServerAddress\": \"{_server}\" }} }}");
            var host = Program.BuildWebHost(new string[0]);
            host.Start();
            _client = new HttpClient { BaseAddress = new Uri(host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First()) };
        }

        public AgentTests()
        {
            // This works only while no password is stored, which is why a test that sets one
            // clears it at the end.
            SignIn("").EnsureSuccessStatusCode();
            // Brings SNMP back to community public before each test.
            Post("api/snmpSettings", new { Communities = "public", UsmAuthPasswordChange = true, UsmPrivPasswordChange = true });
            Save("useSsl", "false");
            Save("locationId", LocationId);
            Post("api/forceReload", null);
        }

        [Fact]
        public void SignInTakesTheNewPasswordOnly()
        {
            var stored = new LocationSpecificConfiguration(SystemSettings.ConfigurationFilePath);
            Post("api/password", "secret");
            var hash = stored.Get("Password", "");
            SignIn("secret");
            Post("api/password", "secret");
            // Setting the same password twice gives a different stored value, because each change
            // hashes with a new random salt.
            Assert.NotEqual(hash, stored.Get("Password", ""));
            // The session from before the second change is no longer accepted.
            Assert.Equal(HttpStatusCode.Unauthorized, _client.GetAsync("api/settings").Result.StatusCode);
            Assert.Contains("Wrong password", SignIn("").Content.ReadAsStringAsync().Result);
            Assert.Contains("Printer agent", SignIn("secret").Content.ReadAsStringAsync().Result);
            // Clears the password so the next test's empty sign-in works.
            Post("api/password", "");
        }

        [Fact]
        public void PrintersAreDiscoveredPolledAndReportedOnTheLocationsIntervals()
        {
            var settings = Get("api/settings");
            Assert.Equal("Head office Example Company Loaded", $"{settings["dataCollectorName"]} {settings["accountName"]} {settings["locationConfigStatus"]}");
            WaitFor("api/discoveryStatus", "status", "Found 2 printers");
            Assert.Equal(2, (int)Get("api/settings")["devicesFound"]);
            WaitFor("api/pollingStatus", "status", "Polled 2 of 2 printers");
            WaitFor("api/reportStatus", "previousReportSuccess", "True");
            // The stub is expected to log each report it receives to reports.log in the shared
            // data directory.
            Assert.Contains("\"Count\":12345", File.ReadAllText(Path.Combine(_dataDir, "reports.log")));
            WriteLocation("Branch office", 3);
            Post("api/forceReload", null);
            // The file is restored right after the reload, so the agent shows Branch office only
            // because it reloaded in between.
            WriteLocation("Head office", 1);
            Assert.Equal("Branch office", (string)Get("api/settings")["dataCollectorName"]);
            WaitFor("api/discoveryStatus", "status", "Found 2 printers");
            var status = Get("api/discoveryStatus");
            // The gap between runs proves that the discovery scheduler restarted with the Branch
            // office interval of 3 seconds.
            Assert.Equal(TimeSpan.FromSeconds(3), (DateTime)status["nextRunAt"] - (DateTime)status["previousRunAt"]);
        }

        [Fact]
        public void CredentialsDecideWhichPrintersAnswer()
        {
            Post("api/snmpSettings", new { Communities = "wrong" });
            WaitFor("api/discoveryStatus", "status", "Found 0 printers");
            Post("api/snmpSettings", new { UsmUsername = "printeradmin", UsmAuthPassword = "authpassword", UsmAuthPasswordChange = true,
                UsmPrivPassword = "privpassword", UsmPrivPasswordChange = true });
            WaitFor("api/discoveryStatus", "status", "Found 2 printers");
        }

        [Fact]
        public void FailuresShowInTheStatus()
        {
            Save("useSsl", "true");
            // With SSL on, the agent speaks HTTPS to the plain HTTP stub, and the report failure
            // message is expected to mention SSL.
            WaitFor("api/reportStatus", "previousReportStatus", "SSL");
            Assert.False((bool)Get("api/reportStatus")["previousReportSuccess"]);
            Save("useSsl", "false");
            // A location id the stub does not know is expected to fail loading; the next test's
            // constructor restores the real id.
            Save("locationId", Guid.NewGuid().ToString());
            Post("api/forceReload", null);
            Assert.Equal("LoadingFailed", (string)Get("api/settings")["locationConfigStatus"]);
        }

        [Fact]
        public void RequestsGoThroughTheProxy()
        {
            // A bare TCP listener acts as the proxy; reading its first request line shows where
            // the agent sent the request.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Post("api/advancedSettings", new { Server = "http://" + proxy.LocalEndpoint });
            var reload = _client.PostAsync("api/forceReload", null);
            using (var connection = proxy.AcceptTcpClientAsync(new CancellationTokenSource(10000).Token).Result)
            {
                var request = new StreamReader(connection.GetStream()).ReadLine();
                // A request sent through a proxy carries the absolute URI, so the line names the
                // stub's address and the location path.
                Assert.Equal($"GET http://{_server}/locations/{LocationId} HTTP/1.1", request);
            }
            // The proxy connection was closed without an answer, so the reload's request fails
            // instead of waiting out its timeout.
            reload.Wait();
            Post("api/advancedSettings", new { });
        }

        [Fact]
        public void LogsAndSavedSettingsAreServed()
        {
            Assert.Contains("Loaded location", (string)Get("api/logs")["logfiles"][0]["content"]);
            Save("listenOnUrls", "http://127.0.0.1:5999");
            Assert.Equal("http://127.0.0.1:5999", new LocationSpecificConfiguration(SystemSettings.ConfigurationFilePath).Get("ListenOnUrls", ""));
        }

        [Fact]
        public void MigratorCopiesAJsonConfiguration()
        {
            var oldDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinterAgent"));
            File.WriteAllText(oldDir + "/PrinterAgent.config", "{}");
            File.WriteAllText(oldDir + "/poll.db", "");
            // Points the data directory at a fresh subfolder so the migration has an empty target;
            // the variable is restored before asserting.
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", _dataDir + "/migrated");
            ConfigurationMigrator.MigrateConfiguration();
            oldDir.Delete(true);
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", _dataDir);
            Assert.True(File.Exists(_dataDir + "/migrated/Agent.config.json") && File.Exists(_dataDir + "/migrated/poll.db"));
        }

        /// <summary>
        /// Three loopback addresses with one-second polling and reporting keep the waits short; the
        /// discovery interval is the value the tests vary.
        /// </summary>
        private static void WriteLocation(string name, int discoveryIntervalSeconds) => File.WriteAllText(Path.Combine(_dataDir, "locations.json"),
            $"[{{ \"Id\": \"{LocationId}\", \"Name\": \"{name}\", \"Company\": {{ \"Name\": \"Example Company\" }}, \"IpRanges\": \"127.0.0.1-127.0.0.3\", " +
            $"\"DiscoveryIntervalSeconds\": {discoveryIntervalSeconds}, \"PollingIntervalSeconds\": 1, \"ReportIntervalSeconds\": 1 }}]");

        private static HttpResponseMessage SignIn(string password) =>
            _client.PostAsync("Auth/Login/", new FormUrlEncodedContent(new[] { KeyValuePair.Create("password", password) })).Result;

        private static JToken Get(string path) => JToken.Parse(_client.GetStringAsync(path).Result);

        private static void Post(string path, object body) => _client.PostAsync(path,
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        private static void Save(string name, string value) => Post("api/settings/save", new { Name = name, Value = value });

        private static void WaitFor(string path, string field, string expected)
        {
            // Polls every 200 ms for up to 100 tries, about 20 seconds, then asserts so that a
            // failure shows the last value seen.
            for (var tries = 0; tries < 100 && !((string)Get(path)[field]).Contains(expected); tries++)
            {
                Thread.Sleep(200);
            }
            Assert.Contains(expected, (string)Get(path)[field]);
        }
    }
}
