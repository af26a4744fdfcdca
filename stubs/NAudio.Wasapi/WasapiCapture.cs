// Stand-in for NAudio's WASAPI capture: plays a capture/*.wav device file in real time, 10 ms
// packets in the file's own format (an extensible header's as plain PCM or float), looping.
using System;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        private const int PacketMs = 10;
        private readonly MMDevice _device;
        private readonly RealTimeLoop _loop;
        private readonly object _fileLock = new object();
        private WaveFileReader? _reader;
        private byte[] _packet = Array.Empty<byte>();

        public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
        {
            _device = captureDevice ?? throw new ArgumentNullException(nameof(captureDevice));
            using (var reader = new WaveFileReader(captureDevice.FilePath))
                WaveFormat = PlainFormat(reader.WaveFormat);
            _loop = new RealTimeLoop(PacketMs, 0, ReadPacket, "WasapiCapture " + captureDevice.ID);
        }

        public AudioClientShareMode ShareMode { get; set; }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        /// <summary>
        /// The plain PCM or IEEE float form of a file's format, as NAudio's capture hands it on; an
        /// extensible header's data is laid out the same way, and its SubFormat GUID begins with
        /// the plain format tag, after 2 bytes of valid bits and 4 of channel mask.
        /// </summary>
        private static WaveFormat PlainFormat(WaveFormat format)
        {
            if (format.Encoding != WaveFormatEncoding.Extensible || !(format is WaveFormatExtraData extra))
                return format;
            return BitConverter.ToUInt16(extra.ExtraData, 6) == (ushort)WaveFormatEncoding.IeeeFloat
                ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
                : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
        }

        public void StartRecording()
        {
            lock (_fileLock)
            {
                _reader ??= new WaveFileReader(_device.FilePath);
                _packet = new byte[_reader.WaveFormat.AverageBytesPerSecond * PacketMs / 1000 / _reader.WaveFormat.BlockAlign * _reader.WaveFormat.BlockAlign];
            }
            _loop.Start();
        }

        public void StopRecording()
        {
            bool wasRunning = _loop.IsRunning;
            _loop.Stop();
            if (wasRunning)
                RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        private void ReadPacket()
        {
            int filled = 0;
            lock (_fileLock)
            {
                var reader = _reader;
                if (reader == null)
                    return;
                while (filled < _packet.Length)
                {
                    int n = reader.Read(_packet, filled, _packet.Length - filled);
                    if (n > 0)
                    {
                        filled += n;
                        continue;
                    }
                    if (reader.Position == 0)
                        break;
                    reader.Position = 0;
                }
            }
            if (filled > 0)
                DataAvailable?.Invoke(this, new WaveInEventArgs(_packet, filled));
        }

        public void Dispose()
        {
            _loop.Stop();
            lock (_fileLock)
            {
                _reader?.Dispose();
                _reader = null;
            }
        }
    }
}
