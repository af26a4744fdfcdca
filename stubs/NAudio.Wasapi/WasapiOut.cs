// Stand-in for NAudio's WASAPI output: pulls its source in real time, one latency period at a
// time, and writes what it plays into its render/*.wav device file (overwritten on the first Play,
// header kept valid after every block).
using System;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    /// <summary>
    /// Volume is only stored in this stub and never scales what is written to the file, and it
    /// accepts any value; NAudio's WasapiOut sets the device endpoint's master volume and throws
    /// for values outside 0 to 1.
    /// </summary>
    public class WasapiOut : IWavePlayer
    {
        private readonly MMDevice _device;
        private readonly int _latencyMs;
        private readonly RealTimeLoop _loop;
        private readonly object _fileLock = new object();
        private IWaveProvider? _source;
        private WaveFileWriter? _writer;
        private byte[] _block = Array.Empty<byte>();
        private volatile PlaybackState _state = PlaybackState.Stopped;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _latencyMs = Math.Max(1, latency);
            _loop = new RealTimeLoop(_latencyMs, 5, PlayBlock, "WasapiOut " + device.ID);
        }

        public float Volume { get; set; } = 1f;

        public PlaybackState PlaybackState => _state;

        public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? throw new InvalidOperationException("Not initialized");

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            _source = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
            var format = waveProvider.WaveFormat;
            _block = new byte[format.AverageBytesPerSecond / format.BlockAlign * _latencyMs / 1000 * format.BlockAlign];
        }

        public void Play()
        {
            if (_source == null)
                throw new InvalidOperationException("Must call Init first");
            lock (_fileLock)
                _writer ??= new WaveFileWriter(_device.FilePath, _source.WaveFormat);
            _state = PlaybackState.Playing;
            _loop.Start();
        }

        public void Pause() => Halt(PlaybackState.Paused);

        public void Stop() => Halt(PlaybackState.Stopped);

        private void Halt(PlaybackState state)
        {
            bool wasPlaying = _state == PlaybackState.Playing;
            _loop.Stop();
            _state = state;
            if (wasPlaying && state == PlaybackState.Stopped)
                PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        private void PlayBlock()
        {
            var source = _source!;
            int read = source.Read(_block, 0, _block.Length);
            // A short read still takes the whole period on a real device: the rest is silence.
            Array.Clear(_block, read, _block.Length - read);
            lock (_fileLock)
            {
                if (_writer == null)
                    return;
                _writer.Write(_block, 0, _block.Length);
                _writer.Flush();
            }
        }

        public void Dispose()
        {
            Halt(PlaybackState.Stopped);
            lock (_fileLock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
