/*
 * Loads and saves the settings as one indented JSON file, optionally encrypted with Windows DPAPI
 * for the current user. Loading tries the main file, then its .bak copy, then a new AppConfig, and
 * it attaches a warning whenever an existing file could not be used. Each loaded object has its
 * null sections refilled and its enums checked, so an invalid value fails the same way as broken
 * JSON. Saving runs under a lock and writes a temporary file first, then swaps it in while keeping
 * the previous file as the backup.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace So2rCommon
{
    [SupportedOSPlatform("windows")]
    internal sealed class ConfigFileStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private readonly string _configPath;
        private readonly string _backupPath;
        private readonly string _configDirectory;
        private readonly bool _encryptConfig;
        /// <summary>
        /// The lock only orders saves through this instance. The process ID and GUID in the
        /// temporary name keep other writers from colliding on that name.
        /// </summary>
        private readonly object _saveLock = new();

        public ConfigFileStore(string configPath, bool encryptConfig = false)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(configPath, nameof(configPath));
            _configPath = System.IO.Path.GetFullPath(configPath);
            _backupPath = _configPath + ".bak";
            // GetDirectoryName returns null for a root such as C:\, so such a path is refused
            // here, because saving needs a directory for the temporary file.
            _configDirectory = System.IO.Path.GetDirectoryName(_configPath)
                ?? throw new ArgumentException("Configuration path must include a directory.", nameof(configPath));
            _encryptConfig = encryptConfig;
        }

        public AppConfig Load() => LoadWithStatus().Config;

        public ConfigLoadResult LoadWithStatus()
        {
            if (TryLoadFile(_configPath, out var config, out _))
            {
                return new ConfigLoadResult(config, null);
            }

            // Reached when the main file is missing or unreadable; the second File.Exists check
            // picks the matching warning text.
            if (TryLoadFile(_backupPath, out config, out _))
            {
                string warning = File.Exists(_configPath)
                    ? "The primary configuration file could not be read. The previous configuration backup was loaded instead."
                    : "The primary configuration file was missing. The previous configuration backup was loaded instead.";
                return new ConfigLoadResult(config, warning);
            }

            // With neither file present, as on a first run, defaults come back with no warning.
            // Otherwise some file existed but none parsed, so a warning is added.
            if (!File.Exists(_configPath) && !File.Exists(_backupPath))
            {
                return new ConfigLoadResult(new AppConfig(), null);
            }

            return new ConfigLoadResult(
                new AppConfig(),
                "The configuration and its backup could not be read. Safe default settings were loaded. Review and save the settings before starting the audio system.");
        }

        public ConfigSaveResult Save(AppConfig config)
        {
            ArgumentNullException.ThrowIfNull(config, nameof(config));
            lock (_saveLock)
            {
                return SaveLocked(config);
            }
        }

        private ConfigSaveResult SaveLocked(AppConfig config)
        {
            // The temporary file is placed beside the target, because File.Replace needs the same
            // volume. For example, process 4120 gives config.4120.<32 hex digits>.tmp.
            string tempPath = System.IO.Path.Combine(
                _configDirectory,
                $"config.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
            try
            {
                Directory.CreateDirectory(_configDirectory);
                byte[] data = Serialize(config);
                // CreateNew fails rather than overwrite an existing file. WriteThrough and
                // Flush(true) put the bytes on disk before the file takes the current one's place.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(data);
                    stream.Flush(true);
                }

                if (File.Exists(_configPath))
                {
                    // The current config becomes .bak, replacing any older backup, and the
                    // temporary file takes its place.
                    File.Replace(tempPath, _configPath, _backupPath, true);
                }
                else
                {
                    File.Move(tempPath, _configPath);
                }

                return ConfigSaveResult.Success;
            }
            catch (Exception ex)
            {
                return new ConfigSaveResult(false, "The configuration could not be saved to '" + _configPath + "'. " + ex.Message);
            }
            finally
            {
                // After success the temporary file has already moved, so this only removes
                // leftovers from a failure. Its own errors are swallowed so they cannot change the
                // result.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private bool TryLoadFile(string path, out AppConfig config, out Exception? error)
        {
            config = new AppConfig();
            error = null;
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                byte[] raw = File.ReadAllBytes(path);
                string json;
                if (_encryptConfig)
                {
                    byte[] plain = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                    json = Encoding.UTF8.GetString(plain);
                }
                else
                {
                    json = Encoding.UTF8.GetString(raw);
                }

                // A file holding only the JSON literal null counts as a failure.
                config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions)
                    ?? throw new JsonException("The configuration document contained no settings.");
                // The order matters: ValidateKnownEnums reads Audio and Pedal, which are only
                // non-null after normalizing.
                NormalizeRequiredSections(config);
                ValidateKnownEnums(config);
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private byte[] Serialize(AppConfig config)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(config, JsonOptions);
            if (!_encryptConfig)
            {
                return json;
            }

            return ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        }

        private static void NormalizeRequiredSections(AppConfig config)
        {
            config.Audio ??= new AudioConfig();
            config.TcpOtrsp ??= new OtrspTcpConfig();
            config.SerialOtrsp ??= new OtrspSerialConfig();
            config.Ui ??= new UiRuntimeConfig();
            config.Pedal ??= new PedalConfig();
            config.AntennaGenius ??= new AntennaGeniusConfig();
            config.Audio.VoiceKeyer ??= new VoiceKeyerConfig();
            config.Audio.VoiceKeyer.Messages ??= new Dictionary<int, string>();
            config.Pedal.Radio1 ??= new PedalRadioConfig();
            config.Pedal.Radio2 ??= new PedalRadioConfig();
            config.Pedal.Esp32 ??= new Esp32KeepaliveConfig();
        }

        private static void ValidateKnownEnums(AppConfig config)
        {
            // Catches numbers that deserialize without error but name no member, e.g. InputAType
            // 7.
            if (!Enum.IsDefined(config.Audio.InputAType)
                || !Enum.IsDefined(config.Audio.InputBType)
                || !Enum.IsDefined(config.Audio.TxSourceType)
                || !Enum.IsDefined(config.Audio.Mp3Mode)
                || !Enum.IsDefined(config.Pedal.PttServerType))
            {
                throw new JsonException("The configuration contains an unsupported enumeration value.");
            }
        }
    }
}
