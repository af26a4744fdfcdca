/*
 * Round-trips AppConfig through ConfigFileStore on disk and checks how loading falls back when
 * files are missing or unreadable. Save writes the primary file and, on a later save, keeps the
 * previous contents as a ".bak" beside it. LoadWithStatus reads the primary and falls back to the
 * backup, then to defaults, and reports the fallback in WarningMessage. Each test works in its own
 * temporary directory, and SaveTwice seeds a primary and a backup with different sample rates so
 * the tests can tell which file was loaded.
 */
using System.Text.Json;
using So2rCommon;
using Xunit;

namespace So2rTests;

public sealed class ConfigFileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory, and Dispose
    /// removes it recursively afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("so2r-config-").FullName;
    private string ConfigPath => Path.Combine(_dir, "config.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ChangedConfigSavesAndLoadsBack_AndASecondSaveKeepsTheBackup()
    {
        var store = new ConfigFileStore(ConfigPath);
        var cfg = new AppConfig();
        cfg.Audio.SampleRate = 44100;
        cfg.Audio.Mp3Mode = AudioConfig.Mp3EncodingMode.Vbr;
        cfg.Pedal.PttServerType = PttServerType.Esp32Server;
        cfg.Audio.VoiceKeyer.Messages[3] = "cq.wav";
        Assert.True(store.Save(cfg).Succeeded);

        // A second store on the same path proves the values come from the file and not from state
        // held in the first store.
        var loaded = new ConfigFileStore(ConfigPath).LoadWithStatus();
        Assert.Null(loaded.WarningMessage);
        Assert.Equal(44100, loaded.Config.Audio.SampleRate);
        Assert.Equal(AudioConfig.Mp3EncodingMode.Vbr, loaded.Config.Audio.Mp3Mode);
        Assert.Equal(PttServerType.Esp32Server, loaded.Config.Pedal.PttServerType);
        Assert.Equal("cq.wav", loaded.Config.Audio.VoiceKeyer.Messages[3]);

        // The second save must move the 44100 file to ".bak" and write 96000 as the primary. The
        // count of exactly two files shows no other files are left in the directory.
        cfg.Audio.SampleRate = 96000;
        Assert.True(store.Save(cfg).Succeeded);
        var backup = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath + ".bak"))!;
        Assert.Equal(44100, backup.Audio.SampleRate);
        Assert.Equal(96000, store.Load().Audio.SampleRate);
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }

    [Fact]
    public void CorruptPrimaryLoadsTheBackupWithItsWarning()
    {
        // Leaves 22050 in the primary and 44100 in the backup, then breaks the primary, so a
        // loaded 44100 can only have come from the backup.
        SaveTwice(44100, 22050);
        File.WriteAllText(ConfigPath, "{ not json");

        var result = new ConfigFileStore(ConfigPath).LoadWithStatus();

        Assert.Equal(44100, result.Config.Audio.SampleRate);
        Assert.Contains("backup was loaded", result.WarningMessage);
    }

    [Fact]
    public void UndefinedEnumNumberMakesTheFileUnreadableAndTheBackupIsUsed()
    {
        SaveTwice(44100, 22050);
        // The Replace only matches if the saved JSON has a space after the colon. If it does not
        // match, the primary stays valid and loads 22050, so the assertion on 44100 fails instead
        // of passing silently.
        string json = File.ReadAllText(ConfigPath).Replace("\"InputAType\": 0", "\"InputAType\": 7");
        File.WriteAllText(ConfigPath, json);

        var result = new ConfigFileStore(ConfigPath).LoadWithStatus();

        Assert.Equal(44100, result.Config.Audio.SampleRate);
        Assert.NotNull(result.WarningMessage);
    }

    [Fact]
    public void BothCorruptGiveDefaultsWithTheCouldNotBeReadWarning()
    {
        // A literal JSON null parses but yields no object, and "[" does not parse. With both files
        // unusable the defaults come back, including a sample rate of 48000.
        File.WriteAllText(ConfigPath, "null");
        File.WriteAllText(ConfigPath + ".bak", "[");

        var result = new ConfigFileStore(ConfigPath).LoadWithStatus();

        Assert.Equal(48000, result.Config.Audio.SampleRate);
        Assert.Contains("could not be read", result.WarningMessage);
    }

    [Fact]
    public void NoFileGivesDefaultsAndNoWarning()
    {
        // A missing file is not an error: the defaults load with no warning, and TCP OTRSP is on
        // by default at port 12060.
        var result = new ConfigFileStore(ConfigPath).LoadWithStatus();

        Assert.Null(result.WarningMessage);
        Assert.True(result.Config.TcpOtrsp.Enabled);
        Assert.Equal(12060, result.Config.TcpOtrsp.Port);
    }

    [Fact]
    public void JsonNullSectionsComeBackAsFreshSections()
    {
        // Explicit nulls for whole sections must not leave null members. The loader must replace
        // them with default sections while keeping the sibling value 32000.
        File.WriteAllText(ConfigPath,
            """{ "Audio": { "SampleRate": 32000, "VoiceKeyer": null }, "Pedal": { "Radio1": null, "Esp32": null }, "TcpOtrsp": null, "Ui": null }""");

        var result = new ConfigFileStore(ConfigPath).LoadWithStatus();

        Assert.Null(result.WarningMessage);
        Assert.Equal(32000, result.Config.Audio.SampleRate);
        Assert.NotNull(result.Config.Audio.VoiceKeyer.Messages);
        Assert.NotNull(result.Config.Pedal.Radio1);
        Assert.NotNull(result.Config.Pedal.Esp32);
        Assert.Equal(12060, result.Config.TcpOtrsp.Port);
        Assert.NotNull(result.Config.Ui);
    }

    /// <summary>
    /// Two saves through one store, so the second save turns the first into the backup.
    /// </summary>
    private void SaveTwice(int first, int second)
    {
        var store = new ConfigFileStore(ConfigPath);
        var cfg = new AppConfig();
        cfg.Audio.SampleRate = first;
        store.Save(cfg);
        cfg.Audio.SampleRate = second;
        store.Save(cfg);
    }
}
