/*
 * Reads SNMP values from a host by running the snmpget command once per configured credential set,
 * returning on the first set that succeeds. Credentials come from the settings at each call. They
 * are either a list of v2c communities, or one v3 user whose stored password values are passed
 * through XorEnc with their salts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using AgentCore.Data.Remote;

namespace AgentCore.SnmpService
{
    public class SnmpClient
    {
        public const string SysDescr = "1.3.6.1.2.1.1.1.0";
        public const string PageCounter = "1.3.6.1.2.1.43.10.2.1.4.1.1";
        private readonly IEnvironmentSettings _environmentSettings;

        public SnmpClient(IEnvironmentSettings environmentSettings)
        {
            _environmentSettings = environmentSettings;
        }

        // The value of each OID, or null when the host answers to none of the credentials.
        public string[] Get(string address, params string[] oids)
        {
            foreach (var credentials in CredentialsOf(_environmentSettings.Settings))
            {
                // A one second timeout and no retries keep a scan of silent addresses short. -Oqv
                // prints only the values, one per line in OID order.
                var startInfo = new ProcessStartInfo("snmpget", credentials.Concat(new[] { "-t", "1", "-r", "0", "-Oqv", address }).Concat(oids))
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = Process.Start(startInfo);
                var output = process.StandardOutput.ReadToEnd();
                // Standard error is redirected and drained so its messages stay off the agent's
                // own output.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim('"')).ToArray();
                }
            }
            return null;
        }

        private static IEnumerable<string[]> CredentialsOf(AgentSettings settings)
        {
            if (string.IsNullOrEmpty(settings.UsmUsername))
            {
                // Communities "public, private" yield two v2c attempts in that order. No
                // communities and no user yield none, so Get returns null without running snmpget.
                return (settings.Communities ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(community => new[] { "-v2c", "-c", community });
            }
            var arguments = new List<string> { "-v3", "-u", settings.UsmUsername, "-l", "noAuthNoPriv", "-n", settings.ContextName ?? "" };
            if (settings.UsmAuthPasswordHash != null)
            {
                // Index 4 is the security level after "-l". Privacy is added only when an auth
                // password exists.
                arguments[4] = "authNoPriv";
                arguments.AddRange(new[] { "-a", "SHA", "-A", XorEncoding.XorEnc(settings.UsmAuthPasswordHash, settings.UsmAuthPasswordSalt, 0xb7) });
                if (settings.UsmPrivPasswordHash != null)
                {
                    arguments[4] = "authPriv";
                    arguments.AddRange(new[] { "-x", "AES", "-X", XorEncoding.XorEnc(settings.UsmPrivPasswordHash, settings.UsmPrivPasswordSalt, 0xb7) });
                }
            }
            return new[] { arguments.ToArray() };
        }
    }

    /// <summary>
    /// The salt is indexed modulo its length, so an empty salt throws whenever the text is not
    /// empty.
    /// </summary>
    public static class XorEncoding
    {
        /// <summary>
        /// Returns length random hexadecimal characters.
        /// </summary>
        public static string CreateSalt(int length) => RandomNumberGenerator.GetHexString(length);

        // Symmetric: encoding the result again gives the text back.
        public static string XorEnc(string text, string salt, int key) =>
            new string(text.Select((c, i) => (char)(c ^ salt[i % salt.Length] ^ key)).ToArray());
    }
}
