/*
 * Pins the arithmetic and state rules under the receive audio path: how So2rMixer routes two
 * radios to two ears per mode, how RingBuffer drops and pads samples, how the interaural delay
 * treats each mode, and how noise reduction and the CW tone tracker respond over time. The mixer
 * and delay cases use one or three frames so every expected sample can be worked out by hand. The
 * noise-reduction case goes through So2rOutputProvider with fixed sources, to show that processing
 * depends on which radio is heard.
 */
using So2rAudio;
using So2rCommon;
using So2rControl;
using Xunit;

namespace So2rTests;

/// <summary>The rules the RX mix rests on.</summary>
public sealed class MixRulesTests
{
    /// <summary>
    /// Mixes one frame with input A = 1 and input B = 2 into an interleaved left/right pair. The
    /// gain and crosstalk factors stay fixed, so only the mode and ear flags vary between cases.
    /// </summary>
    private static float[] Mix(RxAudioMode mode, bool singleEar = false, bool binaural = false)
    {
        var output = new float[2];
        new So2rMixer(48000).Mix([1f], [2f], output, 1, 0.5f, 1f, 0.25f, 0.5f, mode, singleEar, binaural, 0.5f);
        return output;
    }

    [Fact]
    public void MixerRoutesEachModeWithGainsAndCrosstalk()
    {
        // Each expected value is written as its sum. In stereo, left is 0.5 (A = 1 scaled by 0.5)
        // plus 1 (B = 2 times 0.5), and right is B's 2 plus A's 0.5 times 0.25.
        Assert.Equal([0.5f + 2f * 0.5f, 2f + 0.5f * 0.25f], Mix(RxAudioMode.Stereo));
        Assert.Equal([0.5f + 1f + 0.5f, 2f + 0.125f + 0.125f], Mix(RxAudioMode.Stereo, binaural: true));
        Assert.Equal([0.5f, 0.5f], Mix(RxAudioMode.Rx1Mono, binaural: true));
        Assert.Equal([0.5f, 0f], Mix(RxAudioMode.Rx1Mono, singleEar: true));
        Assert.Equal([2f, 2f], Mix(RxAudioMode.Rx2Mono));
        Assert.Equal([0f, 2f], Mix(RxAudioMode.Rx2Mono, singleEar: true));
        Assert.Equal(Mix(RxAudioMode.Stereo, binaural: true), Mix(RxAudioMode.None, binaural: true));
    }

    [Fact]
    public void RingBufferCountsOverflowAndUnderrun()
    {
        // Capacity 4. Writing 6 samples drops the 2 oldest, so 3, 4, 5, 6 remain.
        var ring = new RingBuffer(4);
        ring.Write([1f, 2f, 3f], 3);
        ring.Write([4f, 5f, 6f], 3);
        Assert.Equal(2, ring.OverflowSamples);

        var buffer = new float[6];
        // Asking for 6 samples returns only the 4 held and zero-fills the remaining 2, which are
        // counted as underrun.
        Assert.Equal(4, ring.Read(buffer, 6));
        Assert.Equal([3f, 4f, 5f, 6f, 0f, 0f], buffer);
        Assert.Equal(2, ring.UnderrunSamples);

        // Seven samples into an empty ring of 4: the first 3 are dropped, which brings the
        // overflow total from 2 to 5, and the newest 4 are kept.
        ring.Write([1f, 2f, 3f, 4f, 5f, 6f, 7f], 7);
        Assert.Equal(5, ring.OverflowSamples);
        Assert.Equal(4, ring.Read(buffer, 4));
        Assert.Equal([4f, 5f, 6f, 7f], buffer[..4]);
    }

    [Fact]
    public void InterauralDelayDelaysOnlyTheRightEarInStereo()
    {
        var dsp = new InterauralDelayDsp(1000, 2, enabled: true);
        float[] buffer = [1f, 1f, 2f, 2f, 3f, 3f];
        dsp.Process(buffer, 3, RxAudioMode.Stereo);
        // Only odd (right) slots change: they come out two frames late, with zeros first, while
        // the left slots pass through unchanged.
        Assert.Equal([1f, 0f, 2f, 0f, 3f, 1f], buffer);

        float[] none = [4f, 4f];
        dsp.Process(none, 1, RxAudioMode.None);
        // The right ear gets 2, the sample left in the delay line by the previous call. So the
        // delay keeps state across calls, and None is delayed like Stereo.
        Assert.Equal([4f, 2f], none);

        float[] mono = [1f, 1f];
        dsp.Process(mono, 1, RxAudioMode.Rx1Mono);
        Assert.Equal([1f, 1f], mono);
    }

    /// <summary>
    /// Radio 2 leaks into the left ear through crosstalk; in Rx1Mono its noise reduction is
    /// skipped, so what leaks is radio 2 untouched, while in Stereo it is processed.
    /// </summary>
    [Fact]
    public void NoiseReductionIsSkippedForTheChannelNotHeard()
    {
        Assert.Equal(Noise(), LeftEar(RxAudioMode.Rx1Mono));
        Assert.NotEqual(Noise(), LeftEar(RxAudioMode.Stereo));
    }

    [Fact]
    public void NoiseReductionLetsSpeechAfterAQuietSpellThrough()
    {
        var random = new Random(1);
        // One second of ±0.01 noise, then one second of a 0.3 amplitude 300 Hz tone at 48 kHz.
        var input = Enumerable.Range(0, 96000).Select(i => (float)(random.NextDouble() * 0.02 - 0.01)
            + (i < 48000 ? 0f : 0.3f * MathF.Sin(2 * MathF.PI * 300 * i / 48000))).ToArray();
        var output = (float[])input.Clone();
        new MonoClassicNoiseReduction(48000).Process(output, output.Length);

        // The RMS is measured from a quarter second into the tone onward, so the reduction has had
        // time to adapt. Output must stay within 85% to 110% of the input level.
        Assert.InRange(Rms(output[60000..]) / Rms(input[60000..]), 0.85, 1.1);
    }

    [Fact]
    public void CwToneLevelFollowsTheKeying()
    {
        var tracker = new CwToneTracker(48000, 700f);
        // Keys a 700 Hz tone at amplitude 0.5 for 0.1 s at 48 kHz.
        for (int i = 0; i < 4800; i++)
            tracker.Process(0.5f * MathF.Sin(2 * MathF.PI * 700 * i / 48000));
        float keyed = tracker.Level;
        for (int i = 0; i < 2400; i++)
            tracker.Process(0f);

        Assert.True(keyed > 0.25f, $"keyed level {keyed}");
        // Within 2400 silent samples (50 ms), the level must fall below a thousandth of its keyed
        // value.
        Assert.True(tracker.Level < keyed * 0.001f, $"level {tracker.Level} after the key-up");
    }

    /// <summary>
    /// Each sample is squared as a double before averaging.
    /// </summary>
    private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

    /// <summary>
    /// Seeding the Random makes each call return the same 480 samples, so they can be compared with
    /// the mixer output.
    /// </summary>
    private static float[] Noise()
    {
        var random = new Random(7);
        return Enumerable.Range(0, 480).Select(_ => (float)(random.NextDouble() * 0.2 - 0.1)).ToArray();
    }

    private static float[] LeftEar(RxAudioMode mode)
    {
        // Radio A is silent and radio B is fixed noise leaking fully into the left ear, so the
        // left channel is exactly B's crosstalk, after or without noise reduction.
        var cfg = new AudioConfig { EnableNoiseReductionB = true, CrossBtoL = 1f };
        var provider = new So2rOutputProvider(new SilenceFrameSource(), new Fixed(Noise()), 48000,
            new AudioMetricsService(), new AudioHealthService(), cfg) { RxMode = mode };
        var output = new float[960];
        provider.Read(output, 0, output.Length);
        // The output is interleaved, so even indices are the left ear of the 480 frames.
        return Enumerable.Range(0, 480).Select(i => output[2 * i]).ToArray();
    }

    private sealed class Fixed(float[] samples) : IAudioFrameSource
    {
        /// <summary>
        /// Array.Copy throws if a read asks for more frames than the samples held.
        /// </summary>
        public void Read(float[] buffer, int frames) => Array.Copy(samples, buffer, frames);
    }
}
