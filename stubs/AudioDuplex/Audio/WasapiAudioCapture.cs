// Stand-in for the AudioDuplex network-audio library (not served): a capture device as mono float
// samples at the requested rate.
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioDuplex.Audio;

public sealed class WasapiAudioCapture : IDisposable
{
    private readonly WasapiCapture _capture;
    private readonly BufferedWaveProvider _buffer;
    private readonly ISampleProvider _mono;
    private readonly float[] _block;

    public WasapiAudioCapture(string deviceId, int sampleRate)
    {
        using (var enumerator = new MMDeviceEnumerator())
        using (var device = enumerator.GetDevice(deviceId))
            _capture = new WasapiCapture(device, true, 20);
        _buffer = new BufferedWaveProvider(_capture.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false };
        ISampleProvider mono = _buffer.ToSampleProvider();
        if (mono.WaveFormat.Channels == 2)
            mono = new StereoToMonoSampleProvider(mono) { LeftVolume = 0.5f, RightVolume = 0.5f };
        if (mono.WaveFormat.SampleRate != sampleRate)
            mono = new WdlResamplingSampleProvider(mono, sampleRate);
        _mono = mono;
        _block = new float[sampleRate / 50];
        _capture.DataAvailable += OnData;
    }

    /// <summary>Mono samples at the requested rate; each array is the handler's to keep.</summary>
    public event Action<float[]>? SamplesAvailable;

    public void Start() => _capture.StartRecording();

    public void Stop() => _capture.StopRecording();

    private void OnData(object? sender, WaveInEventArgs e)
    {
        _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        // No more than the buffered capture yields: the resampler pads a short read with zeros.
        int frames, read;
        while ((frames = Math.Min(_block.Length, (int)((long)_buffer.BufferedBytes / _buffer.WaveFormat.BlockAlign
            * _mono.WaveFormat.SampleRate / _buffer.WaveFormat.SampleRate))) > 0 && (read = _mono.Read(_block, 0, frames)) > 0)
            SamplesAvailable?.Invoke(_block[..read]);
    }

    public void Dispose()
    {
        _capture.DataAvailable -= OnData;
        _capture.Dispose();
    }
}
