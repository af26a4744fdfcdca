/*
 * Loads a numbered WAV message into memory, as mono at the keyer's rate, and runs one playback at
 * a time as an async sequence: PTT on, pre-delay, samples exposed to Read, polling until they are
 * consumed or the message length passes with no reader, post-delay, PTT off. The TX chain pulls
 * Read, which gives silence when nothing plays. Each playback has its own cancellation source, and
 * End, reached on completion, abort, replacement or dispose, releases PTT and raises
 * PlaybackFinished once. Playback state is guarded by _lock.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using So2rCommon;
using So2rControl;

namespace So2rAudio;

/// <summary>
/// Digital voice keyer: plays a recorded message into the TX path. It keys PTT through the given
/// actions, waits the pre-PTT delay, serves the message through Read, waits the post-PTT delay and
/// releases PTT. A new message stops the one playing; an abort stops at once.
/// </summary>
public sealed class VoiceKeyerService : IVoiceKeyerController, ISampleProvider, IDisposable
{
    private const int PollMs = 10;
    /// <summary>
    /// A Read within this many ms counts as an active reader.
    /// </summary>
    private const int IdleReadMs = 100;

    private readonly VoiceKeyerConfig _config;
    private readonly Action _pttOn;
    private readonly Action _pttOff;
    private readonly int _sampleRate;
    private readonly object _lock = new();
    /// <summary>
    /// The playback that holds PTT; End clears it only while it still points at that playback.
    /// </summary>
    private Playback? _current;
    /// <summary>
    /// Samples Read hands out; null outside the window between the two delays.
    /// </summary>
    private float[]? _samples;
    private int _position;
    /// <summary>
    /// 0 until the first Read of a playback, so the idle test can tell never read from read long
    /// ago.
    /// </summary>
    private long _lastReadTicks;
    private volatile float _volume;
    private volatile float _dvkVu;
    private int? _currentlyPlaying;
    private bool _disposed;

    public event Action<int>? PlaybackStarted;
    public event Action? PlaybackFinished;

    public VoiceKeyerService(VoiceKeyerConfig config, Action pttOn, Action pttOff, int sampleRate)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _pttOn = pttOn ?? throw new ArgumentNullException(nameof(pttOn));
        _pttOff = pttOff ?? throw new ArgumentNullException(nameof(pttOff));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _sampleRate = sampleRate;
        _volume = config.DvkVolume;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int? CurrentlyPlaying { get { lock (_lock) return _currentlyPlaying; } }

    /// <summary>Peak level of the last block handed out.</summary>
    public float DvkVu => _dvkVu;

    public void SetVolume(float volume) => _volume = Math.Max(0f, volume);

    public Task PlayMessageAsync(int messageNumber)
    {
        // Loaded before aborting, so an unplayable message leaves the current playback running.
        float[]? message = LoadMessage(messageNumber);
        if (message is null)
            return Task.CompletedTask;

        var playback = new Playback(messageNumber);
        lock (_lock)
        {
            if (_disposed)
                return Task.CompletedTask;
        }
        // The old playback's End releases PTT before the new RunAsync keys it again.
        AbortPlayback();
        lock (_lock)
            _current = playback;
        return RunAsync(playback, message);
    }

    public void AbortPlayback()
    {
        Playback? playback;
        lock (_lock)
            playback = _current;
        if (playback is not null)
            End(playback);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        float volume = _volume;
        float peak = 0f;
        int copied = 0;
        lock (_lock)
        {
            if (_samples is not null)
            {
                // Past the end nothing is copied and zeros fill the block; Read always reports
                // count, so the chain never sees end of stream.
                copied = Math.Min(count, _samples.Length - _position);
                for (int i = 0; i < copied; i++)
                {
                    float s = _samples[_position + i] * volume;
                    buffer[offset + i] = s;
                    peak = Math.Max(peak, Math.Abs(s));
                }
                _position += copied;
                _lastReadTicks = Stopwatch.GetTimestamp();
            }
        }
        Array.Clear(buffer, offset + copied, count - copied);
        _dvkVu = peak;
        return count;
    }

    public void Dispose()
    {
        lock (_lock)
            _disposed = true;
        AbortPlayback();
    }

    private async Task RunAsync(Playback playback, float[] message)
    {
        // Keyed first so the pre-PTT delay runs with the radio already keyed.
        _pttOn();
        try
        {
            await Task.Delay(Math.Max(0, _config.PrePttDelayMs), playback.Cancel.Token).ConfigureAwait(false);
            lock (_lock)
            {
                // An abort landing between the delay and this lock must not expose samples for an
                // ended playback.
                if (playback.Cancel.IsCancellationRequested)
                    return;
                _samples = message;
                _position = 0;
                _lastReadTicks = 0;
                _currentlyPlaying = playback.Number;
            }
            PlaybackStarted?.Invoke(playback.Number);

            // Ends when the last sample is read, or, when nothing is reading, after the message's
            // own length.
            var clock = Stopwatch.StartNew();
            // Example: 96000 samples at 48000 Hz give 2000 ms.
            long lengthMs = message.Length * 1000L / _sampleRate;
            while (true)
            {
                await Task.Delay(PollMs, playback.Cancel.Token).ConfigureAwait(false);
                lock (_lock)
                {
                    if (_position >= message.Length)
                        break;
                    // Example: if the TX chain stops pulling, the last Read ages past 100 ms, and
                    // once 2000 ms have passed the loop exits with samples left.
                    bool reading = _lastReadTicks != 0
                        && Stopwatch.GetElapsedTime(_lastReadTicks).TotalMilliseconds < IdleReadMs;
                    if (!reading && clock.ElapsedMilliseconds >= lengthMs)
                        break;
                }
            }

            // Samples stop before the post-delay, so that delay is silence with PTT still on.
            lock (_lock)
                _samples = null;
            await Task.Delay(Math.Max(0, _config.PostPttDelayMs), playback.Cancel.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Aborted or replaced: End has already released PTT.
            return;
        }
        End(playback);
    }

    /// <summary>Releases PTT and reports the end once per playback, whichever path gets here first.</summary>
    private void End(Playback playback)
    {
        lock (_lock)
        {
            if (playback.Ended)
                return;
            playback.Ended = true;
            playback.Cancel.Cancel();
            // A replaced playback's End must not clear the state of the playback that replaced it.
            if (ReferenceEquals(_current, playback))
            {
                _current = null;
                _samples = null;
                _currentlyPlaying = null;
            }
        }
        _dvkVu = 0f;
        // Called outside the lock, like the event, so callbacks do not run while holding _lock.
        _pttOff();
        PlaybackFinished?.Invoke();
    }

    /// <summary>The message as mono samples at the keyer's rate, or null when it cannot be played.</summary>
    private float[]? LoadMessage(int messageNumber)
    {
        if (!_config.Enabled || messageNumber < 1 || messageNumber > _config.MaxMessages)
            return null;
        if (_config.Messages is null || !_config.Messages.TryGetValue(messageNumber, out var file)
            || string.IsNullOrWhiteSpace(file))
            return null;

        // A null folder leaves the file name relative to the working directory.
        string path = Path.Combine(_config.MessageFolder ?? "", file);
        if (!File.Exists(path))
            return null;

        try
        {
            using var reader = new WaveFileReader(path);
            ISampleProvider source = reader.ToSampleProvider();
            // Stereo is averaged to mono at half level per channel; other channel counts are
            // rejected.
            if (source.WaveFormat.Channels == 2)
                source = new StereoToMonoSampleProvider(source) { LeftVolume = 0.5f, RightVolume = 0.5f };
            else if (source.WaveFormat.Channels != 1)
                return null;
            if (source.WaveFormat.SampleRate != _sampleRate)
                source = new WdlResamplingSampleProvider(source, _sampleRate);

            var samples = new List<float>();
            // Reads in 100 ms blocks.
            var block = new float[_sampleRate / 10];
            int read;
            while ((read = source.Read(block, 0, block.Length)) > 0)
                samples.AddRange(block.AsSpan(0, read));
            // A file with no samples counts as unplayable.
            return samples.Count > 0 ? samples.ToArray() : null;
        }
        catch (Exception)
        {
            // An unreadable message file is treated like a missing one.
            return null;
        }
    }

    private sealed class Playback(int number)
    {
        public int Number { get; } = number;
        public CancellationTokenSource Cancel { get; } = new();
        public bool Ended { get; set; }
    }
}
