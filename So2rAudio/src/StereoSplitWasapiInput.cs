using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace So2rAudio;

/// <summary>
/// Captures stereo audio from a WASAPI device and splits it into two independent mono sources.
/// Used for Stereo Split mode.
/// </summary>
internal sealed class StereoSplitWasapiInput : IDisposable
{
    private readonly WasapiCapture _cap;
    private readonly BufferedWaveProvider _captureBuffer;
    private readonly ISampleProvider _resampled;

    // Reusable scratch — avoids GC pressure in the capture callback
    private readonly float[] _tmpStereo;
    private readonly float[] _leftTmp;
    private readonly float[] _rightTmp;
    /// <summary>
    /// Twice one buffer period of native stereo bytes; at 48000 Hz, 16-bit, 100 ms that is 4800 * 4
    /// * 2 = 38400 bytes.
    /// </summary>
    private readonly int _captureHighWaterBytes;

    // Public per-channel sources
    public IAudioFrameSource LeftChannel { get; }
    public IAudioFrameSource RightChannel { get; }

    private readonly RingBuffer _leftRing;
    private readonly RingBuffer _rightRing;
    private readonly object _callbackGate = new();
    private readonly ManualResetEventSlim _stopCompleted = new(false);
    private int _activeCallbacks;
    private int _stopStarted;
    private int _disposed;

    public StereoSplitWasapiInput(string deviceId, int engineRate, int bufferMs)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device ID cannot be empty", nameof(deviceId));
        if (engineRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(engineRate));
        if (bufferMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(bufferMs));

        MMDevice device;
        using (var enumerator = new MMDeviceEnumerator())
            device = enumerator.GetDevice(deviceId);

        // useEventSync=true: capture thread is signaled by WASAPI when frames are ready (low latency)
        _cap = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: bufferMs);

        int nativeRate = _cap.WaveFormat.SampleRate;

        // Require stereo capture device
        if (_cap.WaveFormat.Channels != 2)
        {
            try { _cap.Dispose(); } catch { }
            throw new InvalidOperationException(
                $"[StereoSplit] Device '{device.FriendlyName}' reported {_cap.WaveFormat.Channels} channel(s). " +
                $"Stereo Split mode requires a stereo (2-channel) capture device.");
        }

        _captureBuffer = new BufferedWaveProvider(_cap.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false
        };

        // ToSampleProvider gives 2-channel float output
        ISampleProvider resampled = _captureBuffer.ToSampleProvider();
        if (nativeRate != engineRate)
        {
            resampled = new WdlResamplingSampleProvider(resampled, engineRate);
        }
        _resampled = resampled;

        // Scratch buffers sized for one buffer period at engine rate
        int blockFrames = engineRate * bufferMs / 1000;
        _tmpStereo = new float[blockFrames * 2];
        _leftTmp = new float[blockFrames];
        _rightTmp = new float[blockFrames];

        // High-water mark in native stereo bytes
        int bytesPerNativeFrame = (_cap.WaveFormat.BitsPerSample / 8) * _cap.WaveFormat.Channels;
        // Derived here but never read; the BufferedWaveProvider drops overflow on its own.
        _captureHighWaterBytes = (nativeRate * bufferMs / 1000) * bytesPerNativeFrame * 2;

        // Each ring holds two buffer periods per channel, so a packet that yields more than one
        // period, or a reader a little late, loses no samples to overflow.
        int ringSize = blockFrames * 2;
        _leftRing = new RingBuffer(ringSize);
        _rightRing = new RingBuffer(ringSize);
        LeftChannel = new StereoSplitChannelSource(_leftRing);
        RightChannel = new StereoSplitChannelSource(_rightRing);

        try
        {
            _cap.DataAvailable += OnData;
            _cap.RecordingStopped += OnRecordingStopped;
            _cap.StartRecording();
        }
        catch
        {
            // Set the stop flag before unhooking so that any callback racing the failed start is
            // refused by TryEnterCallback.
            Interlocked.Exchange(ref _stopStarted, 1);
            _cap.DataAvailable -= OnData;
            _cap.RecordingStopped -= OnRecordingStopped;
            try { _cap.StopRecording(); } catch { }
            // Callbacks already inside OnData must finish before the capture is disposed beneath
            // them.
            WaitForCallbacksToDrain();
            // Releases any Stop() caller that would otherwise wait forever on a start that never
            // succeeded.
            _stopCompleted.Set();
            try { _cap.Dispose(); } catch { }
            throw;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Refused once Stop has begun, so no callback touches the buffers after stop has drained
        // them.
        if (!TryEnterCallback())
            return;

        try
        {
            _captureBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

            // Loop to fully drain — handles asynchronous clock drift
            int samples, got;
            // ReadFully is false, so Read returns 0 when the buffer is empty and the loop ends;
            // one capture packet can yield several scratch blocks.
            // No more than the buffered capture yields: the resampler pads a short read with zeros.
            while ((samples = Math.Min(_tmpStereo.Length,
                    2 * WasapiInput.YieldedFrames(_captureBuffer, _resampled.WaveFormat.SampleRate))) > 0
                && (got = _resampled.Read(_tmpStereo, 0, samples)) > 0)
            {
                // Deinterleave stereo at engine rate
                int frames = got / 2;
                int off = 0;
                for (int i = 0; i < frames; i++)
                {
                    _leftTmp[i] = _tmpStereo[off++];
                    _rightTmp[i] = _tmpStereo[off++];
                }
                // Left and right get the same frame count, so the two rings stay in step.
                _leftRing.Write(_leftTmp, frames);
                _rightRing.Write(_rightTmp, frames);
            }
        }
        catch (Exception)
        {
            // Swallow — errors in the capture callback are not propagated
        }
        finally
        {
            ExitCallback();
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            // Device removal / unplug — WasapiCapture surfaces via RecordingStopped with Exception.
            _ = Volatile.Read(ref _stopStarted);
        }
    }

    public void Stop()
    {
        // Only the first caller runs the stop sequence; later callers block until it has finished,
        // so Stop never returns before the callbacks have drained.
        if (Interlocked.CompareExchange(ref _stopStarted, 1, 0) != 0)
        {
            _stopCompleted.Wait();
            return;
        }

        try
        {
            // Unhook before stopping so that no new callbacks are queued while the capture winds
            // down.
            _cap.DataAvailable -= OnData;
            _cap.RecordingStopped -= OnRecordingStopped;
            try { _cap.StopRecording(); } catch (Exception) { }
            WaitForCallbacksToDrain();
        }
        finally
        {
            // Set in finally so waiting callers are released even if draining throws.
            _stopCompleted.Set();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Capture is disposed only after Stop has waited out every in-flight callback.
        Stop();
        _cap.Dispose();
    }

    /// <summary>
    /// Checking the flag and counting up under one lock leaves no window between the stop check and
    /// the count increment.
    /// </summary>
    private bool TryEnterCallback()
    {
        lock (_callbackGate)
        {
            if (Volatile.Read(ref _stopStarted) != 0)
                return false;
            _activeCallbacks++;
            return true;
        }
    }

    private void ExitCallback()
    {
        lock (_callbackGate)
        {
            _activeCallbacks--;
            // Wakes WaitForCallbacksToDrain only when the last active callback leaves.
            if (_activeCallbacks == 0)
                Monitor.PulseAll(_callbackGate);
        }
    }

    private void WaitForCallbacksToDrain()
    {
        lock (_callbackGate)
        {
            while (_activeCallbacks != 0)
                Monitor.Wait(_callbackGate);
        }
    }

    /// <summary>Thin adapter: RingBuffer → IAudioFrameSource + IAudioFrameSourceDiagnostics.</summary>
    private sealed class StereoSplitChannelSource : IAudioFrameSource, IAudioFrameSourceDiagnostics
    {
        private readonly RingBuffer _ring;

        internal StereoSplitChannelSource(RingBuffer ring) => _ring = ring;

        public void Read(float[] buffer, int frames) => _ring.Read(buffer, frames);

        public AudioBufferStatistics GetBufferStatistics() =>
            new(_ring.UnderrunSamples, _ring.OverflowSamples);
    }
}
