using NLayer;
using So2rAudio;
using So2rCommon;
using Xunit;

namespace So2rTests;

/// <summary>The recording job: the master output as MP3 files in RecordingPath.</summary>
public sealed class RecordingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("so2r-rec-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private AudioConfig Recording(string name, AudioConfig.Mp3EncodingMode mode)
    {
        return new AudioConfig
        {
            InputADeviceId = AudioDevices.Tone(name + "-a", 48000, (440f, 0.5f)),
            InputBDeviceId = AudioDevices.Tone(name + "-b", 48000, (1000f, 0.5f)),
            OutputDeviceId = AudioDevices.Output(name + "-out"),
            EnableRecording = true,
            RecordingPath = _dir,
            Mp3Mode = mode,
            // LAME keeps 48 kHz at this rate; NLayer decodes only MPEG-1 reliably.
            Mp3BitrateKbps = 128,
        };
    }

    [Theory]
    [InlineData(AudioConfig.Mp3EncodingMode.Cbr)]
    [InlineData(AudioConfig.Mp3EncodingMode.Vbr)]
    public void RecordingWritesMp3FilesThatDecodeBackToTheMix(AudioConfig.Mp3EncodingMode mode)
    {
        // The engine runs for one second, and disposing it is expected to finish the file before
        // the file is read.
        var engine = new AudioEngineService(Recording("rec-" + mode, mode));
        Thread.Sleep(1000);
        engine.Dispose();

        string file = Assert.Single(Directory.GetFiles(_dir, "SO2R_*.mp3"));
        using var mp3 = new MpegFile(file);
        Assert.Equal(2, mp3.Channels);
        // Holds two seconds of interleaved stereo. read counts floats, so more than SampleRate
        // floats means over half a second.
        var all = new float[mp3.SampleRate * 2];
        int read = mp3.ReadSamples(all, 0, all.Length);
        Assert.True(read > mp3.SampleRate, "at least half a second was recorded");
        // Even indices are the left channel and odd indices the right. The first half of the
        // decoded frames is skipped: a read of 96000 gives 48000 frames, and the last 24000 are
        // kept.
        var left = Enumerable.Range(0, read / 2).Select(i => all[2 * i]).Skip(read / 4).ToArray();
        var right = Enumerable.Range(0, read / 2).Select(i => all[2 * i + 1]).Skip(read / 4).ToArray();
        Assert.InRange(AudioDevices.Level(left, 440, mp3.SampleRate), 0.35, 0.65);
        Assert.InRange(AudioDevices.Level(right, 1000, mp3.SampleRate), 0.35, 0.65);
        Assert.True(AudioDevices.Level(left, 1000, mp3.SampleRate) < 0.05);
    }

    [Fact]
    public void RotationStartsANewFilePastTheSizeLimit()
    {
        var cfg = Recording("rotate", AudioConfig.Mp3EncodingMode.Cbr);
        // With a zero size limit, half a second of recording is expected to leave more than three
        // files.
        cfg.MaxFileSizeMb = 0;
        var engine = new AudioEngineService(cfg);
        Thread.Sleep(500);
        engine.Dispose();

        Assert.True(Directory.GetFiles(_dir, "SO2R_*.mp3").Length > 3);
    }
}
