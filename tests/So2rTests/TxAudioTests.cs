using NAudio.Wave;
using So2rAudio;
using So2rCommon;
using So2rControl;
using Xunit;

namespace So2rTests;

/// <summary>The local TX jobs through TxAudioEngineService on the audio device stand-in.</summary>
public sealed class TxAudioTests
{
    private const int Rate = 48000;

    private static AudioConfig Tx(string name, float micHz, float micAmp = 0.5f)
    {
        return new AudioConfig
        {
            MicDeviceId = AudioDevices.Tone(name + "-mic", Rate, (micHz, micAmp)),
            Radio1TxDeviceId = AudioDevices.Output(name + "-r1"),
            Radio2TxDeviceId = AudioDevices.Output(name + "-r2"),
        };
    }

    /// <summary>
    /// Measures the level of hz in the first channel over the last 200 ms played to that device.
    /// </summary>
    private static double Sent(string deviceId, float hz)
    {
        var played = AudioDevices.Played(deviceId, 200)[0];
        return AudioDevices.Level(played, hz, Rate);
    }

    /// <summary>
    /// Asks for far more than can have been played, so the result is taken as everything written to
    /// the device so far; zero means nothing was sent.
    /// </summary>
    private static int Length(string deviceId) => AudioDevices.Played(deviceId, 100_000)[0].Length;

    [Fact]
    public void MicrophoneReachesTheFocusedRadioWhilePttIsOn()
    {
        var cfg = Tx("focus", 1000f);
        using var tx = new TxAudioEngineService(cfg, new RadioState());

        tx.SetFocus(TxFocus.Radio2);
        tx.SetPtt(true);
        Thread.Sleep(400);
        Assert.InRange(Sent(cfg.Radio2TxDeviceId, 1000f), 0.35, 0.6);
        // The unfocused radio must have received nothing at all, not merely silence.
        Assert.Equal(0, Length(cfg.Radio1TxDeviceId));

        tx.SetPtt(false);
        Thread.Sleep(50);
        // Once PTT drops, the length must stop growing, so nothing more is written, not even
        // silence.
        int stopped = Length(cfg.Radio2TxDeviceId);
        Thread.Sleep(200);
        Assert.Equal(stopped, Length(cfg.Radio2TxDeviceId));
        Assert.Equal(0, Length(cfg.Radio1TxDeviceId));
    }

    [Fact]
    public void DirectPttModePlaysToBothRadiosWhateverTheFocus()
    {
        var cfg = Tx("direct", 1000f);
        cfg.DirectPttMode = true;
        using var tx = new TxAudioEngineService(cfg, new RadioState());

        // PTT is never set here and only radio 1 has focus, yet in direct PTT mode both radios are
        // expected to get the microphone.
        tx.SetFocus(TxFocus.Radio1);
        Thread.Sleep(500);

        Assert.InRange(Sent(cfg.Radio1TxDeviceId, 1000f), 0.35, 0.6);
        Assert.InRange(Sent(cfg.Radio2TxDeviceId, 1000f), 0.35, 0.6);
    }

    [Fact]
    public void DspSettersChangeWhatReachesTheRadio()
    {
        var cfg = Tx("dsp", 100f, 0.9f);
        using var tx = new TxAudioEngineService(cfg, new RadioState());
        tx.SetFocus(TxFocus.Radio1);
        tx.SetPtt(true);
        Thread.Sleep(400);
        // With the starting settings the bandpass is expected to be on, so the 100 Hz tone is cut.
        Assert.True(Sent(cfg.Radio1TxDeviceId, 100f) < 0.1, "below the 300 Hz low cut");

        tx.EnableBandpass(false);
        Thread.Sleep(400);
        double open = Sent(cfg.Radio1TxDeviceId, 100f);
        Assert.True(open > 0.7);
        // The compressor starts disabled and reports no gain reduction.
        Assert.Equal(0f, tx.CompressorGainReductionDb);

        tx.EnableCompressor(true);
        // The 0.9 tone is about -1 dBFS, some 29 dB over the -30 dB threshold. A 10:1 ratio is
        // therefore expected to remove over 20 dB and leave under a quarter of the open level.
        tx.SetCompressorThreshold(-30f);
        tx.SetCompressorRatio(10f);
        Thread.Sleep(400);
        Assert.True(Sent(cfg.Radio1TxDeviceId, 100f) < open / 4);
        Assert.True(tx.CompressorGainReductionDb < -20f);
    }

    [Fact]
    public void VoiceKeyerMessageReplacesTheMicrophoneOnTheKeyedRadio()
    {
        string folder = Directory.CreateTempSubdirectory("so2r-dvk-").FullName;
        WriteTone(Path.Combine(folder, "cq.wav"), 2000f, 0.6);
        var cfg = Tx("dvk", 1000f);
        cfg.VoiceKeyer = new VoiceKeyerConfig
        {
            Enabled = true,
            MessageFolder = folder,
            Messages = { [1] = "cq.wav" },
            PrePttDelayMs = 20,
            PostPttDelayMs = 20,
        };
        var radio = new RadioState();
        using var tx = new TxAudioEngineService(cfg, radio);
        var keyer = tx.VoiceKeyer!;
        var events = new List<string>();
        // Each event records radio.Ptt at that moment, showing that PTT is on when playback starts
        // and off when it ends.
        keyer.PlaybackStarted += n => events.Add($"started {n} ptt={radio.Ptt}");
        keyer.PlaybackFinished += () => events.Add($"finished ptt={radio.Ptt}");
        tx.SetFocus(TxFocus.Radio1);
        tx.SetPtt(true);


        // Playback is not awaited here, so the output can be measured partway through the 0.6 s
        // message.
        var playing = keyer.PlayMessageAsync(1);
        Thread.Sleep(350);
        Assert.Equal(1, keyer.CurrentlyPlaying);
        Assert.True(Sent(cfg.Radio1TxDeviceId, 2000f) > 0.4);
        // The keyer's 2000 Hz tone replaces the 1000 Hz microphone on the radio rather than mixing
        // with it.
        Assert.True(Sent(cfg.Radio1TxDeviceId, 1000f) < 0.05);

        Assert.True(playing.Wait(2000));
        Thread.Sleep(200);
        Assert.Equal(["started 1 ptt=True", "finished ptt=False"], events);
        Assert.Null(keyer.CurrentlyPlaying);
        Assert.True(Sent(cfg.Radio1TxDeviceId, 1000f) > 0.35, "the microphone is back");
        Directory.Delete(folder, true);
    }

    internal static void WriteTone(string path, float hz, double seconds)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(Rate, 16, 1));
        // Writes Rate × seconds samples at half amplitude; for example, 0.6 s gives 28800 samples.
        for (int n = 0; n < Rate * seconds; n++)
            writer.WriteSample(0.5f * MathF.Sin(2 * MathF.PI * hz * n / Rate));
    }
}
