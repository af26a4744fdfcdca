/*
 * Tests VoiceKeyerService, VoiceCompressorProcessor and ParametricEqProcessor directly, with no
 * audio device. Keyer builds a keyer whose PTT callbacks and events all append to one log, so a
 * test can check the exact order of keying and events. Each test instance writes a half-second
 * 1000 Hz WAV into a fresh folder. The DSP tests push constant or sine blocks through Process and
 * measure the end of each block.
 */
using So2rAudio;
using So2rCommon;
using Xunit;

namespace So2rTests;

/// <summary>The rules the TX jobs rest on: the keyer's paths, the compressor and the EQ.</summary>
public sealed class TxRulesTests : IDisposable
{
    /// <summary>
    /// Shared by the PTT callbacks and the event handlers, so their relative order shows in a
    /// single list.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("so2r-keyer-").FullName;
    private readonly List<string> _log = [];

    public TxRulesTests() => TxAudioTests.WriteTone(Path.Combine(_folder, "one.wav"), 1000f, 0.5);

    public void Dispose() => Directory.Delete(_folder, true);

    private VoiceKeyerService Keyer(bool enabled = true)
    {
        var cfg = new VoiceKeyerConfig
        {
            Enabled = enabled,
            MessageFolder = _folder,
            Messages = { [1] = "one.wav", [2] = "one.wav", [3] = "gone.wav" },
            MaxMessages = 2,
            PrePttDelayMs = 0,
            PostPttDelayMs = 0,
        };
        // The keying callbacks log "on" and "off". The zero delays let the order be checked as
        // soon as a call returns.
        var keyer = new VoiceKeyerService(cfg, () => _log.Add("on"), () => _log.Add("off"), 48000);
        keyer.PlaybackStarted += n => _log.Add($"started {n}");
        keyer.PlaybackFinished += () => _log.Add("finished");
        return keyer;
    }

    [Fact]
    public async Task MissingMessagesReturnWithoutKeying()
    {
        using var keyer = Keyer();
        await keyer.PlayMessageAsync(3);  // out of range (MaxMessages 2)
        await keyer.PlayMessageAsync(0);
        // A disabled keyer does nothing, even for a valid slot.
        await Keyer(enabled: false).PlayMessageAsync(1);
        // Aborting with nothing playing must not log anything.
        keyer.AbortPlayback();

        Assert.Empty(_log);
        Assert.Null(keyer.CurrentlyPlaying);
        var silence = new float[4];
        // With nothing playing, Read still reports the full count and fills it with zeros.
        Assert.Equal(4, keyer.Read(silence, 0, 4));
        Assert.All(silence, s => Assert.Equal(0f, s));

        File.Delete(Path.Combine(_folder, "one.wav"));
        // A slot whose file was deleted after the keyer was built also returns without keying.
        await keyer.PlayMessageAsync(1);  // file missing
        Assert.Empty(_log);
    }

    [Fact]
    public async Task AbortStopsAtOnceAndReleasesPtt()
    {
        using var keyer = Keyer();
        var playing = keyer.PlayMessageAsync(1);
        await WaitUntil(() => keyer.CurrentlyPlaying == 1);
        var buffer = new float[480];
        // Reading one 10 ms block of the 0.5 tone at 48 kHz lifts the VU meter over 0.4.
        keyer.Read(buffer, 0, buffer.Length);
        Assert.True(keyer.DvkVu > 0.4f);

        // Abort unkeys and reports finished before it returns, ahead of the awaited play task.
        keyer.AbortPlayback();

        Assert.Equal(["on", "started 1", "off", "finished"], _log);
        Assert.Null(keyer.CurrentlyPlaying);
        keyer.Read(buffer, 0, buffer.Length);
        Assert.All(buffer, s => Assert.Equal(0f, s));
        await playing;
        // Completing the play task adds no second off or finished.
        Assert.Equal(4, _log.Count);
    }

    [Fact]
    public async Task ANewMessageStopsTheOneThatPlaysAndAnUnreadOneEndsAfterItsLength()
    {
        using var keyer = Keyer();
        _ = keyer.PlayMessageAsync(1);
        await WaitUntil(() => keyer.CurrentlyPlaying == 1);

        // Starting slot 2 first ends slot 1, with its own off and finished, before keying again.
        var second = keyer.PlayMessageAsync(2);
        await WaitUntil(() => keyer.CurrentlyPlaying == 2);
        Assert.Equal(["on", "started 1", "off", "finished", "on", "started 2"], _log);

        // Nothing reads the keyer, so it ends after the message's half second.
        Assert.True(second.Wait(2000));
        Assert.Equal(["on", "started 1", "off", "finished", "on", "started 2", "off", "finished"], _log);
        Assert.Null(keyer.CurrentlyPlaying);
    }

    [Fact]
    public void CompressorAppliesRatioAboveTheThresholdThenMakeup()
    {
        var compressor = new VoiceCompressorProcessor(48000);
        compressor.SetThreshold(-20f);
        compressor.SetRatio(4f);
        // A 0.1 ms attack lets the gain settle well within the 4800-sample block, so the last
        // sample shows the steady gain.
        compressor.SetAttackMs(0.1f);

        Assert.Equal(1f, Process(compressor, 1f), 3);  // disabled: untouched
        compressor.Enable(true);
        Assert.Equal(-15f, 20f * MathF.Log10(Process(compressor, 1f)), 1);  // 0 dB in, 20 dB over: 5 dB over
        Assert.Equal(-15f, compressor.GainReductionDb, 1);
        compressor.SetMakeupGain(6f);
        // A +6 dB makeup on top of the -15 dB result gives -9 dB.
        Assert.Equal(-9f, 20f * MathF.Log10(Process(compressor, 1f)), 1);
        // A 10 ms release lets the gain recover inside the block before the low level is read.
        compressor.SetReleaseMs(10f);
        Assert.Equal(0.05f, Process(compressor, 0.05f) / 2f, 2);  // below threshold: makeup only
        Assert.Equal(0f, compressor.GainReductionDb);
    }

    [Fact]
    public void EqBandGainAppliesOnlyWhileEnabled()
    {
        var eq = new ParametricEqProcessor(48000);
        eq.SetBand1(1000f, 6f, 1f);
        eq.SetBand2(8000f, 40f, 1f);  // held at +12 dB

        Assert.Equal(0.25, Level(eq, 1000f), 2);
        eq.Enable(true);
        // A +6 dB gain at the band centre roughly doubles the 0.25 tone; band 2, held at +12 dB,
        // makes it about four times larger.
        Assert.Equal(0.25 * 2, Level(eq, 1000f), 1);
        Assert.Equal(0.25 * 4, Level(eq, 8000f), 1);
        // A 300 to 2000 Hz passband takes away the 8000 Hz boost.
        eq.SetPassband(true, 300f, 2000f);
        Assert.True(Level(eq, 8000f) < 0.1);
    }

    private static float Process(VoiceCompressorProcessor compressor, float level)
    {
        // Runs 4800 constant samples, 0.1 s at 48 kHz, and returns only the last sample, after the
        // gain has settled.
        var block = Enumerable.Repeat(level, 4800).ToArray();
        compressor.Process(block, block.Length);
        return block[^1];
    }

    private static double Level(ParametricEqProcessor eq, float hz)
    {
        // Makes 0.2 s of a 0.25 sine and measures only the second half, so the filter's start-up
        // is left out.
        var tone = Enumerable.Range(0, 9600).Select(n => 0.25f * MathF.Sin(2 * MathF.PI * hz * n / 48000)).ToArray();
        eq.Process(tone, tone.Length);
        return AudioDevices.Level(tone[4800..], hz, 48000);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 10 ms for up to about 2 s, then asserts so that a timeout fails the test.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }
}
