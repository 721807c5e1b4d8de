/*
 * Copies settings from an older, machine-wide location into the current data directory at startup,
 * before the web host reads its configuration. MigrateConfiguration runs a chain of guards
 * (assembly version, existing target config, platform, presence of the source file, and a one-byte
 * JSON probe done by IsJsonFile) and returns quietly at the first one that fails. Only when every
 * guard passes does it create the data directory and copy both the config file and poll.db. Any
 * copy failure is logged as fatal and swallowed, so startup always continues.
 */
using AgentCore.AutoUpdater;
using AgentCore.Data.Remote;
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace Agent.Main
{
    public static class ConfigurationMigrator
    {
        public static void MigrateConfiguration()
        {
            if (Assembly.GetExecutingAssembly().GetName().Version < new Version("3.0.30.0")) 
                return;

            // An existing target config is never overwritten, and this check also stops the
            // File.Copy below, which is called without overwrite, from throwing.
            if (File.Exists(SystemSettings.ConfigurationFilePath)) 
                return;    

            if (SystemSettings.Platform == CorePlatform.AwsLambda) 
                return;

            // The source is a fixed folder under the common application data folder, not under
            // SystemSettings.
            var flatSettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinterAgent");
            var flatSettingsFilePath = Path.Combine(flatSettingsDir, "PrinterAgent.config");

            if (!File.Exists(flatSettingsFilePath))
                return;

            // A source that fails the probe is left in place and nothing is copied.
            if (!IsJsonFile(flatSettingsFilePath))
                return;

            try
            {
                if (!Directory.Exists(SystemSettings.DataDirectory))
                {
                    Directory.CreateDirectory(SystemSettings.DataDirectory);
                }
                // The config is copied before poll.db, so if poll.db is missing the second copy
                // throws after the first succeeded; the next start then finds the config and skips
                // migration.
                File.Copy(flatSettingsFilePath, SystemSettings.ConfigurationFilePath);
                File.Copy(Path.Combine(flatSettingsDir, "poll.db"), Path.Combine(SystemSettings.DataDirectory, "poll.db"));
            }
            catch (Exception e)
            {
                // Logged rather than rethrown, so BuildWebHost goes on with whatever was copied.
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Fatal("Could not migrate config " + flatSettingsFilePath + " => " + SystemSettings.ConfigurationFilePath, e);
            }
        }

        private static bool IsJsonFile(string filePath)
        {
            try
            {
                var toRead = new byte[1];
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var read=fs.Read(toRead, 0, toRead.Length);
                    fs.Close();
                    // An empty file reads 0 bytes and is reported as not JSON.
                    if (read != toRead.Length)
                    {
                        return false;
                    }
                }

                /*
                    The ANSI encoding JSON starts with '{' and UTF-8 with byte order mark starts with ef,bb,bf
                    Other JSON encodings are unlikely... assume that a file that does not begin with a '{' is not JSON
                */
                return toRead[0] == 0x7b;
            }
            catch (Exception e)
            {
                // Any I/O error, such as a missing or locked file, makes the probe answer false,
                // which skips migration.
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Could not probe file "+filePath, e);
                return false;
            }
        }
    }
}
