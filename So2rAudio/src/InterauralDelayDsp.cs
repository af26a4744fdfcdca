using So2rControl;

namespace So2rAudio;

/// <summary>
/// Delays the right ear by a few milliseconds in Stereo (and None, which plays as Stereo), which
/// helps the ear tell the radios apart; other modes pass through.
/// </summary>
internal sealed class InterauralDelayDsp : ISo2rDsp
{
    private const int MaxDelayMs = 100;
    private readonly int _sampleRate;
    private readonly float[] _line;
    private int _writeIndex;
    private volatile int _delaySamples;

    public bool Enabled { get; set; }

    public InterauralDelayDsp(int sampleRate, int delayMs, bool enabled)
    {
        _sampleRate = sampleRate;
        _line = new float[sampleRate * MaxDelayMs / 1000 + 1];
        SetDelayMs(delayMs);
        Enabled = enabled;
    }

    public void SetDelayMs(int delayMs) =>
        _delaySamples = _sampleRate * Math.Clamp(delayMs, 0, MaxDelayMs) / 1000;

    public void Process(float[] buffer, int frames, RxAudioMode mode)
    {
        int delay = _delaySamples;
        if (!Enabled || mode is not (RxAudioMode.Stereo or RxAudioMode.None) || delay == 0)
            return;

        for (int f = 0; f < frames; f++)
        {
            int r = f * 2 + 1;
            _line[_writeIndex] = buffer[r];
            int readIndex = _writeIndex - delay;
            if (readIndex < 0)
                readIndex += _line.Length;
            buffer[r] = _line[readIndex];
            _writeIndex = (_writeIndex + 1) % _line.Length;
        }
    }

    public void Reset()
    {
        Array.Clear(_line);
        _writeIndex = 0;
    }
}
