using System.Runtime.Versioning;

namespace So2rCommon
{
    [SupportedOSPlatform("windows")]
    public static class ConfigService
    {
        /// <summary>
        /// When false the file is plain UTF-8 JSON; changing it makes existing files unreadable in
        /// the other format.
        /// </summary>
        private static readonly bool EncryptConfig = false;
        /// <summary>
        /// Under the roaming application data folder for the current user.
        /// </summary>
        private static readonly string ConfigDir =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "So2rVirtualBox");
        private static readonly string ConfigPath =
            System.IO.Path.Combine(ConfigDir, "config.json");

        /// <summary>
        /// A single shared store, so every caller goes through the same save lock.
        /// </summary>
        private static readonly ConfigFileStore Store = new(ConfigPath, EncryptConfig);

        public static AppConfig Load() => Store.Load();

        /// <summary>
        /// Startup and recovery diagnostics for callers that must warn the user about
        /// configuration state before enabling live audio or persisting replacement defaults.
        /// </summary>
        public static ConfigLoadResult LoadWithStatus() => Store.LoadWithStatus();

        /// <summary>
        /// Writes the JSON configuration through a temporary file and, when an earlier
        /// configuration exists, atomically replaces it while retaining that file as a backup.
        /// </summary>
        public static ConfigSaveResult Save(AppConfig config) => Store.Save(config);
    }
}
