/*
 * Reads one string value from a JSON file on every call, falling back to the default when the
 * file, the key or its value is missing.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace AgentCore.SnmpService.Manager
{
    public class LocationSpecificConfiguration
    {
        private readonly string _filePath;

        public LocationSpecificConfiguration(string filePath)
        {
            _filePath = filePath;
        }

        public string Get(string key, string defaultValue)
        {
            if (!File.Exists(_filePath))
            {
                return defaultValue;
            }
            return (string)JObject.Parse(File.ReadAllText(_filePath))[key] ?? defaultValue;
        }
    }
}
