using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace So2rAudio;

/// <summary>
/// Captures one WASAPI device, downmixed to mono and resampled to the engine rate, into a ring
/// buffer; the single-channel sibling of StereoSplitWasapiInput.
/// </summary>
internal sealed class WasapiInput : IDisposable
{
    private readonly WasapiCapture _cap;
    private readonly BufferedWaveProvider _captureBuffer;
    private readonly ISampleProvider _mono;
    private readonly float[] _tmp;
    private readonly object _callbackGate = new();
    private readonly ManualResetEventSlim _stopCompleted = new(false);
    private int _activeCallbacks;
    private int _stopStarted;
    private int _disposed;

    internal RingBuffer Ring { get; }

    public WasapiInput(string deviceId, int engineRate, int bufferMs)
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

        _cap = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: bufferMs);
        _captureBuffer = new BufferedWaveProvider(_cap.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false
        };

        ISampleProvider mono = _captureBuffer.ToSampleProvider();
        if (mono.WaveFormat.Channels == 2)
            mono = new StereoToMonoSampleProvider(mono) { LeftVolume = 0.5f, RightVolume = 0.5f };
        else if (mono.WaveFormat.Channels != 1)
            throw new InvalidOperationException(
                $"Device '{device.FriendlyName}' reported {mono.WaveFormat.Channels} channels; mono or stereo is required.");
        if (_cap.WaveFormat.SampleRate != engineRate)
            mono = new WdlResamplingSampleProvider(mono, engineRate);
        _mono = mono;

        int blockFrames = engineRate * bufferMs / 1000;
        _tmp = new float[blockFrames];
        Ring = new RingBuffer(blockFrames * 2);

        try
        {
            _cap.DataAvailable += OnData;
            _cap.StartRecording();
        }
        catch
        {
            Interlocked.Exchange(ref _stopStarted, 1);
            _cap.DataAvailable -= OnData;
            try { _cap.StopRecording(); } catch { }
            WaitForCallbacksToDrain();
            _stopCompleted.Set();
            try { _cap.Dispose(); } catch { }
            throw;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (!TryEnterCallback())
            return;

        try
        {
            _captureBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            // No more than the buffered capture yields: the resampler pads a short read with zeros.
            int frames, got;
            while ((frames = Math.Min(_tmp.Length, YieldedFrames(_captureBuffer, _mono.WaveFormat.SampleRate))) > 0
                && (got = _mono.Read(_tmp, 0, frames)) > 0)
                Ring.Write(_tmp, got);
        }
        catch (Exception)
        {
            // Errors in the capture callback are not propagated.
        }
        finally
        {
            ExitCallback();
        }
    }

    /// <summary>Frames at <paramref name="outputRate"/> that a capture buffer's contents yield.</summary>
    internal static int YieldedFrames(BufferedWaveProvider captureBuffer, int outputRate) =>
        (int)((long)captureBuffer.BufferedBytes / captureBuffer.WaveFormat.BlockAlign
            * outputRate / captureBuffer.WaveFormat.SampleRate);

    public void Stop()
    {
        if (Interlocked.CompareExchange(ref _stopStarted, 1, 0) != 0)
        {
            _stopCompleted.Wait();
            return;
        }

        try
        {
            _cap.DataAvailable -= OnData;
            try { _cap.StopRecording(); } catch (Exception) { }
            WaitForCallbacksToDrain();
        }
        finally
        {
            _stopCompleted.Set();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Stop();
        _cap.Dispose();
    }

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
}

/// <summary>The mix's view of a WasapiInput: its ring buffer as a frame source.</summary>
internal sealed class WasapiFrameSource : IAudioFrameSource, IAudioFrameSourceDiagnostics
{
    private readonly WasapiInput _input;

    public WasapiFrameSource(WasapiInput input) => _input = input ?? throw new ArgumentNullException(nameof(input));

    public void Read(float[] buffer, int frames) => _input.Ring.Read(buffer, frames);

    public AudioBufferStatistics GetBufferStatistics() =>
        new(_input.Ring.UnderrunSamples, _input.Ring.OverflowSamples);
}
