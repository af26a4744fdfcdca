// Stand-in for the AudioDuplex network-audio library (not served): capture, frames, Opus, transport.
using AudioDuplex.Audio;
using AudioDuplex.Codecs;
using AudioDuplex.Common;
using AudioDuplex.Transport;

namespace AudioDuplex.App;

public sealed class TxAudioPipeline : IDisposable
{
    private readonly WasapiAudioCapture _capture;
    private readonly OpusAudioEncoder _encoder;
    private readonly TcpClientTransport _transport;
    private readonly PcmFrameAssembler _framer;
    private readonly AudioStreamId _id;
    private readonly CancellationToken _ct;
    private readonly SemaphoreSlim _sendOrder = new(1, 1);
    private volatile bool _running;

    public TxAudioPipeline(WasapiAudioCapture capture, OpusAudioEncoder encoder, TcpClientTransport transport, int frameSize, AudioStreamId id, CancellationToken ct)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _framer = new PcmFrameAssembler(frameSize);
        _id = id;
        _ct = ct;
        _framer.FrameReady += OnFrame;
        _capture.SamplesAvailable += OnSamples;
    }

    public event Action<Exception>? ErrorOccurred;

    public void Start()
    {
        _running = true;
        _capture.Start();
    }

    public void Stop()
    {
        _running = false;
        _capture.Stop();
    }

    private void OnSamples(float[] samples)
    {
        if (_running)
            _framer.AddSamples(samples);
    }

    private async void OnFrame(float[] frame)
    {
        try
        {
            await _sendOrder.WaitAsync(_ct).ConfigureAwait(false);
            try
            {
                if (_transport.State == ConnectionState.Connected)
                    await _transport.SendAsync(_id, _encoder.Encode(frame), _ct).ConfigureAwait(false);
            }
            finally
            {
                _sendOrder.Release();
            }
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(ex);
        }
    }

    public void Dispose()
    {
        _running = false;
        _capture.SamplesAvailable -= OnSamples;
        _framer.FrameReady -= OnFrame;
        _encoder.Dispose();
    }
}
