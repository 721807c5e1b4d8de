/*
 * Holds the agent settings that are saved as one JSON file, and builds the HTTP client used to
 * reach the remote server. EnvironmentSettings loads the file once when it is constructed and
 * replaces the settings as a whole on change. Other classes read Settings afresh on each use, so a
 * saved change reaches them on their next call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AgentCore.Data.Remote
{
    public class AgentSettings
    {
        /// <summary>
        /// This is the stored login hash that AuthController compares against; empty means no
        /// password is required.
        /// </summary>
        public string Password { get; set; }
        public string ListenOnUrls { get; set; }
        public string UsmUsername { get; set; }
        public string ContextName { get; set; }
        public string Communities { get; set; }
        public string UsmAuthPasswordHash { get; set; }
        public string UsmAuthPasswordSalt { get; set; }
        public string UsmPrivPasswordHash { get; set; }
        public string UsmPrivPasswordSalt { get; set; }
        /// <summary>
        /// It is created by default, so callers can read Connection without a null check when the
        /// JSON omits it.
        /// </summary>
        public ConnectionSettings Connection { get; set; } = new ConnectionSettings();
    }

    public class ConnectionSettings
    {
        // The remote server's host[:port]
        public string ServerAddress { get; set; }
        public bool UseGrpc { get; set; }
        public bool UseSSL { get; set; }
        public Guid? LocationId { get; set; }
        public ProxySettings Proxy { get; set; } = new ProxySettings();

        public HttpClient CreateHttpClient()
        {
            // The proxy is used only when ProxyUri is set, and credentials are attached only when
            // a username is set.
            var handler = new HttpClientHandler { UseProxy = Proxy?.ProxyUri != null };
            if (handler.UseProxy)
            {
                handler.Proxy = new WebProxy(Proxy.ProxyUri)
                {
                    Credentials = Proxy.Username != null ? new NetworkCredential(Proxy.Username, Proxy.Password) : null
                };
            }
            return new HttpClient(handler)
            {
                BaseAddress = new Uri((UseSSL ? "https://" : "http://") + ServerAddress + "/"),
                Timeout = TimeSpan.FromSeconds(10)
            };
        }
    }

    public class ProxySettings
    {
        public Uri ProxyUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public void HttpProxy(Uri proxyUri) => ProxyUri = proxyUri;

        public void WithAuthentication(string username, string password, string server)
        {
            // An empty username becomes null, so CreateHttpClient sends no credentials.
            Username = string.IsNullOrEmpty(username) ? null : username;
            Password = password;
        }

        public void NoProxy()
        {
            ProxyUri = null;
            Username = null;
            Password = null;
        }
    }

    public interface IEnvironmentSettings
    {
        AgentSettings Settings { get; }
        Task TryChangeSettings(AgentSettings settings);
    }

    public class EnvironmentSettings : IEnvironmentSettings
    {
        private readonly string _filePath;

        public EnvironmentSettings(string filePath)
        {
            _filePath = filePath;
            Settings = File.Exists(filePath)
                ? JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(filePath))
                : new AgentSettings();
        }

        public AgentSettings Settings { get; private set; }

        // Written at once: most callers do not await it.
        public Task TryChangeSettings(AgentSettings settings)
        {
            // The file is written before Settings is replaced, so a failed write leaves the
            // in-memory settings unchanged.
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            Settings = settings;
            return Task.CompletedTask;
        }
    }
}
