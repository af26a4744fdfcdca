// Stand-in for the NAudio.Lame package: an MP3 writer that encodes for real through Debian's
// libmp3lame0 (libmp3lame.so.0). Input is 32-bit float interleaved PCM in the given WaveFormat.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>LAME's VBR presets, V0 the best quality.</summary>
    public enum LAMEPreset
    {
        V9 = 410, V8 = 420, V7 = 430, V6 = 440, V5 = 450, V4 = 460, V3 = 470, V2 = 480, V1 = 490, V0 = 500
    }

    public class LameMP3FileWriter : Stream
    {
        private const string Lib = "libmp3lame.so.0";
        private readonly Stream _output;
        private readonly WaveFormat _format;
        private IntPtr _lame;
        private byte[] _mp3 = new byte[8192];
        private float[] _pcm = Array.Empty<float>();
        private long _inputBytes;

        /// <summary>Constant bit rate.</summary>
        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate)
            : this(outStream, format, lame => Check(lame_set_brate(lame, bitRate)))
        {
        }

        /// <summary>Variable bit rate at a preset's quality.</summary>
        public LameMP3FileWriter(Stream outStream, WaveFormat format, LAMEPreset quality)
            : this(outStream, format, lame =>
            {
                Check(lame_set_VBR(lame, 4));
                Check(lame_set_VBR_q(lame, (500 - (int)quality) / 10));
            })
        {
        }

        private LameMP3FileWriter(Stream outStream, WaveFormat format, Action<IntPtr> setMode)
        {
            _output = outStream ?? throw new ArgumentNullException(nameof(outStream));
            _format = format ?? throw new ArgumentNullException(nameof(format));
            if (format.Encoding != WaveFormatEncoding.IeeeFloat || format.BitsPerSample != 32)
                throw new ArgumentException("Only 32-bit IEEE float input is supported", nameof(format));
            if (format.Channels is < 1 or > 2)
                throw new ArgumentException("Only mono or stereo input is supported", nameof(format));

            _lame = lame_init();
            if (_lame == IntPtr.Zero)
                throw new InvalidOperationException("lame_init failed");
            try
            {
                Check(lame_set_in_samplerate(_lame, format.SampleRate));
                Check(lame_set_num_channels(_lame, format.Channels));
                Check(lame_set_mode(_lame, format.Channels == 1 ? 3 : 1));
                setMode(_lame);
                Check(lame_init_params(_lame));
            }
            catch
            {
                lame_close(_lame);
                _lame = IntPtr.Zero;
                throw;
            }
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => _lame != IntPtr.Zero;
        public override long Length => _inputBytes;
        public override long Position { get => _inputBytes; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_lame == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(LameMP3FileWriter));
            int floats = count / 4;
            int frames = floats / _format.Channels;
            if (frames == 0)
                return;
            if (_pcm.Length < floats)
                _pcm = new float[floats];
            Buffer.BlockCopy(buffer, offset, _pcm, 0, frames * _format.Channels * 4);
            // LAME's worst case: 1.25 * samples + 7200 bytes.
            int needed = frames * 5 / 4 + 7200;
            if (_mp3.Length < needed)
                _mp3 = new byte[needed];
            int written = _format.Channels == 2
                ? lame_encode_buffer_interleaved_ieee_float(_lame, _pcm, frames, _mp3, _mp3.Length)
                : lame_encode_buffer_ieee_float(_lame, _pcm, _pcm, frames, _mp3, _mp3.Length);
            Check(written);
            _output.Write(_mp3, 0, written);
            _inputBytes += count;
        }

        public override void Flush() => _output.Flush();

        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                try
                {
                    int written = lame_encode_flush(_lame, _mp3, _mp3.Length);
                    if (written > 0 && disposing)
                    {
                        _output.Write(_mp3, 0, written);
                        _output.Flush();
                    }
                }
                finally
                {
                    lame_close(_lame);
                    _lame = IntPtr.Zero;
                }
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private static int Check(int result)
        {
            if (result < 0)
                throw new IOException($"LAME failed with code {result}");
            return result;
        }

        [DllImport(Lib)] private static extern IntPtr lame_init();
        [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr lame, int rate);
        [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr lame, int channels);
        [DllImport(Lib)] private static extern int lame_set_mode(IntPtr lame, int mode);
        [DllImport(Lib)] private static extern int lame_set_brate(IntPtr lame, int kbps);
        [DllImport(Lib)] private static extern int lame_set_VBR(IntPtr lame, int mode);
        [DllImport(Lib)] private static extern int lame_set_VBR_q(IntPtr lame, int quality);
        [DllImport(Lib)] private static extern int lame_init_params(IntPtr lame);
        [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr lame, float[] pcm, int frames, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_encode_buffer_ieee_float(IntPtr lame, float[] left, float[] right, int frames, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr lame, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_close(IntPtr lame);
    }
}
