using NAudio.Wave;
using So2rAudio;
using So2rCommon;
using So2rControl;
using Xunit;

namespace So2rTests;

/// <summary>The RX jobs through AudioEngineService on the audio device stand-in.</summary>
public sealed class RxAudioTests
{
    private const int Rate = 48000;
    private const float HzA = 440f, HzB = 1000f;

    /// <summary>
    /// Half-amplitude tones at different frequencies let each radio be told apart in either ear.
    /// </summary>
    private static AudioConfig TwoRadios(string name)
    {
        return new AudioConfig
        {
            InputADeviceId = AudioDevices.Tone(name + "-a", Rate, (HzA, 0.5f)),
            InputBDeviceId = AudioDevices.Tone(name + "-b", Rate, (HzB, 0.5f)),
            OutputDeviceId = AudioDevices.Output(name + "-out"),
        };
    }

    /// <summary>Levels of radio A and B in the left and right ear over the last 200 ms.</summary>
    private static (double AL, double BL, double AR, double BR) Heard(AudioConfig cfg)
    {
        // Gives the last change time to take effect before the latest 200 ms are measured.
        Thread.Sleep(400);
        var ears = AudioDevices.Played(cfg.OutputDeviceId, 200);
        // ears[0] is the left ear and ears[1] the right; the tuple holds A-left, B-left, A-right
        // and B-right.
        return (AudioDevices.Level(ears[0], HzA, Rate), AudioDevices.Level(ears[0], HzB, Rate),
                AudioDevices.Level(ears[1], HzA, Rate), AudioDevices.Level(ears[1], HzB, Rate));
    }

    [Fact]
    public void TwoLocalRadiosReachTheHeadphonesAsTheRxModeSays()
    {
        var cfg = TwoRadios("modes");
        using var engine = new AudioEngineService(cfg);
        Assert.True(engine.IsRunning);

        // The starting mode is expected to be stereo, with A only on the left and B only on the
        // right.
        var stereo = Heard(cfg);
        Assert.InRange(stereo.AL, 0.4, 0.6);
        Assert.InRange(stereo.BR, 0.4, 0.6);
        Assert.True(stereo.BL < 0.05 && stereo.AR < 0.05);

        // Rx1Mono sends radio A to both ears and silences B.
        engine.SetRxMode(RxAudioMode.Rx1Mono);
        var rx1 = Heard(cfg);
        Assert.True(rx1.AL > 0.4 && rx1.AR > 0.4);
        Assert.True(rx1.BL < 0.05 && rx1.BR < 0.05);

        engine.SetRxMode(RxAudioMode.Rx2Mono);
        var rx2 = Heard(cfg);
        Assert.True(rx2.BL > 0.4 && rx2.BR > 0.4);
        Assert.True(rx2.AL < 0.05 && rx2.AR < 0.05);
    }

    /// <summary>
    /// A 44.1 kHz radio file (ffmpeg's default) is resampled whole, and a WAVE_FORMAT_EXTENSIBLE
    /// file (sox's default) plays as plain PCM.
    /// </summary>
    [Fact]
    public void RadioFilesAtAnotherRateOrWithAnExtensibleHeaderPlayWhole()
    {
        var cfg = new AudioConfig
        {
            InputADeviceId = AudioDevices.Tone("44k1-a", 44100, (HzA, 0.5f)),
            InputBDeviceId = AudioDevices.Tone("extensible-b", new WaveFormatExtensible(Rate, 24, 1), (HzB, 0.5f)),
            OutputDeviceId = AudioDevices.Output("formats-out"),
        };
        using var engine = new AudioEngineService(cfg);

        var heard = Heard(cfg);
        Assert.InRange(heard.AL, 0.45, 0.55);
        Assert.InRange(heard.BR, 0.45, 0.55);
        foreach (float[] ear in AudioDevices.Played(cfg.OutputDeviceId, 200))
        {
            // This is the second difference of adjacent samples. A clean 1000 Hz sine at 0.5 gives
            // about 0.5 × (2π·1000/48000)² ≈ 0.009, so a value over 0.05 points to a gap or glitch
            // in the converted stream.
            double jump = Enumerable.Range(1, ear.Length - 2).Max(i => Math.Abs(ear[i + 1] - 2 * ear[i] + ear[i - 1]));
            Assert.True(jump < 0.05, $"discontinuity of {jump}");
        }
    }

    [Fact]
    public void SingleEarFocusPutsTheMonoRadioInItsOwnEar()
    {
        var cfg = TwoRadios("single-ear");
        // With this on, the mono radio goes only to its own ear, so Rx2Mono puts B in the right
        // ear alone.
        cfg.FocusMonoSingleEar = true;
        using var engine = new AudioEngineService(cfg);

        engine.SetRxMode(RxAudioMode.Rx2Mono);
        var heard = Heard(cfg);

        Assert.True(heard.BR > 0.4);
        Assert.True(heard.BL < 0.05 && heard.AL < 0.05);
    }

    [Fact]
    public void StereoSplitTakesRadio1FromTheLeftAndRadio2FromTheRight()
    {
        var cfg = new AudioConfig
        {
            InputAType = AudioSourceType.StereoSplit,
            StereoSplitDeviceId = AudioDevices.Tone("split", Rate, (HzA, 0.5f), (HzB, 0.5f)),
            OutputDeviceId = AudioDevices.Output("split-out"),
            WasapiLatencyMs = 150,  // the headphones take more than one capture period at a time
        };
        using var engine = new AudioEngineService(cfg);
        Thread.Sleep(600);  // the long output blocks settle over the first few

        var heard = Heard(cfg);

        Assert.True(heard.AL > 0.4 && heard.BR > 0.4, heard.ToString());
        Assert.True(heard.BL < 0.05 && heard.AR < 0.05, heard.ToString());
    }

    [Fact]
    public void SingleRadioModeLeavesRadio2Silent()
    {
        var cfg = TwoRadios("single-radio");
        cfg.SingleRadioMode = true;
        // Radio B has no device at all. Single-radio mode must accept this, although the last test
        // shows it is an error otherwise.
        cfg.InputBDeviceId = "";
        using var engine = new AudioEngineService(cfg);

        // Single-radio mode starts with radio A in both ears.
        var rx1 = Heard(cfg);
        Assert.True(rx1.AL > 0.4 && rx1.AR > 0.4, rx1.ToString());

        engine.SetRxMode(RxAudioMode.Stereo);
        var stereo = Heard(cfg);
        Assert.True(stereo.AL > 0.4);
        // Even in stereo, the right ear stays almost silent, with a peak under 0.01.
        Assert.True(AudioDevices.Peak(AudioDevices.Played(cfg.OutputDeviceId, 100)[1]) < 0.01);
    }

    [Fact]
    public void LiveSettersChangeWhatIsHeard()
    {
        var cfg = TwoRadios("setters");
        using var engine = new AudioEngineService(cfg);

        engine.SetMuteA(true);
        // Half of B's 0.5 tone gives about 0.25 in the right ear, while muted A falls under 0.02.
        engine.SetInputBGain(0.5f);
        var muted = Heard(cfg);
        Assert.True(muted.AL < 0.02);
        Assert.InRange(muted.BR, 0.2, 0.3);

        engine.SetMuteA(false);
        // Crossing A into the right ear at 0.5 gives about 0.25 there.
        engine.SetCrossAtoR(0.5f);
        var cross = Heard(cfg);
        Assert.InRange(cross.AR, 0.2, 0.3);

        engine.SetCrossAtoR(0f);
        // Cross is set back to zero first, so A's level in the right ear comes from binaural
        // alone.
        engine.EnableBinaural(true);
        engine.SetBinauralStrength(1f);
        var binaural = Heard(cfg);
        Assert.InRange(binaural.AR, 0.2, 0.3);
        Assert.InRange(binaural.BL, 0.1, 0.15);

        engine.SetOutputGain(0f);
        // After the output gain drops to zero, the left ear is expected to be silent once the
        // change has reached the output.
        Thread.Sleep(300);
        Assert.True(AudioDevices.Peak(AudioDevices.Played(cfg.OutputDeviceId, 100)[0]) < 0.01);
    }

    [Fact]
    public void MetricsAndHealthReportLevelsAndReads()
    {
        var cfg = TwoRadios("metrics");
        using var engine = new AudioEngineService(cfg);
        Thread.Sleep(300);

        var metrics = new AudioMetrics();
        engine.GetMetrics(metrics);
        var health = new AudioHealthMetrics();
        engine.GetHealth(health);

        Assert.InRange(metrics.InALevel, 0.4f, 0.6f);
        Assert.InRange(metrics.OutRLevel, 0.4f, 0.6f);
        // More than five reads in 300 ms shows that the engine is pulling audio from its sources.
        Assert.True(health.ReadCalls > 5);
        Assert.True(health.ActualFrames > 0);
    }

    [Fact]
    public void AMissingDeviceFailsWithTheEnginesOwnMessage()
    {
        var cfg = TwoRadios("missing");
        cfg.InputBDeviceId = "no-such-device.wav";

        // The constructor wraps the start failure in its own message; the device id appears only
        // in the inner exception.
        var ex = Assert.Throws<InvalidOperationException>(() => new AudioEngineService(cfg));

        Assert.Equal("Failed to start audio engine", ex.Message);
        Assert.Contains("no-such-device.wav", ex.InnerException!.Message);

        // An empty B id is also rejected when single-radio mode is off.
        cfg.InputBDeviceId = "";
        ex = Assert.Throws<InvalidOperationException>(() => new AudioEngineService(cfg));
        Assert.Equal("Input B requires a valid device ID for local audio", ex.InnerException!.Message);
    }
}
