/*
 * Finds where the agent keeps its data and configuration, and which platform it runs on.
 */
using System;
using System.IO;

namespace AgentCore.AutoUpdater
{
    public enum CorePlatform
    {
        Windows,
        Linux,
        AwsLambda
    }

    public static class SystemSettings
    {
        /// <summary>
        /// This is read on every access, so changing AGENT_DATA_DIR at runtime moves all later
        /// paths.
        /// </summary>
        public static string DataDirectory =>
            Environment.GetEnvironmentVariable("AGENT_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Agent");

        public static string ConfigurationFilePath => Path.Combine(DataDirectory, "Agent.config.json");

        /// <summary>
        /// The Lambda variable takes precedence over the operating system check.
        /// </summary>
        public static CorePlatform Platform =>
            Environment.GetEnvironmentVariable("AWS_LAMBDA_FUNCTION_NAME") != null ? CorePlatform.AwsLambda
            : OperatingSystem.IsWindows() ? CorePlatform.Windows
            : CorePlatform.Linux;
    }
}
