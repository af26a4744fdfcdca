/*
 * Records the master output to MP3 files without blocking the audio thread. `WriteSamples` copies
 * the floats into a pooled byte array and tries to enqueue it in a queue bounded at 500 blocks. A
 * below-normal-priority background thread encodes each block with LAME and closes the file when it
 * passes the size limit, so the next block opens a new one. The `_accepting`, `_faulted` and
 * `_queueDisposed` flags coordinate the audio thread, the worker and `Dispose`. `Dispose`
 * completes the queue and waits up to 5 seconds for the worker. The worker's own `finally` returns
 * buffers, closes the file and disposes the queue.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NAudio.Lame;
using NAudio.Wave;
using So2rCommon;

namespace So2rAudio;

internal sealed class MasterOutputRecorder : IDisposable
{
    /// <summary>
    /// When the queue is full, `TryAdd` fails at once instead of blocking, and the block is counted
    /// as a drop.
    /// </summary>
    private const int MaxQueueDepth = 500;
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(5);
    private readonly AudioConfig _config;
    private readonly WaveFormat _format;
    private readonly AudioHealthService _health;
    private readonly BlockingCollection<AudioBlock> _queue;
    private readonly Thread _workerThread;
    private readonly ArrayPool<byte> _pool = ArrayPool<byte>.Shared;
    private readonly long _maxBytes;
    private readonly AudioConfig.Mp3EncodingMode _mode;
    private readonly int _bitrate;
    private readonly int _vbrQuality;
    private readonly bool _rotate;
    private LameMP3FileWriter? _writer;
    private FileStream? _fileStream;
    private int _accepting = 1;
    private int _disposed;
    private int _queueDisposed;
    private int _faulted;
    private int _fileSequence;

    public MasterOutputRecorder(AudioConfig config, WaveFormat format, AudioHealthService health)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _format = format ?? throw new ArgumentNullException(nameof(format));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        // Bound the queue without Add's exception-driven try/finally path.
        _queue = new BlockingCollection<AudioBlock>(new ConcurrentQueue<AudioBlock>(), MaxQueueDepth);
        _rotate = config.RotateRecording;
        // The limit is in bytes, for example 10 MB gives 10,485,760.
        _maxBytes = config.MaxFileSizeMb * 1024L * 1024L;
        _mode = config.Mp3Mode;
        _bitrate = config.Mp3BitrateKbps;
        _vbrQuality = config.Mp3VbrQuality;

        Directory.CreateDirectory(config.RecordingPath);

        _workerThread = new Thread(ProcessQueue)
        {
            IsBackground = true,
            Name = "AudioRecorderWorker",
            Priority = ThreadPriority.BelowNormal
        };
        // Marked started before the thread runs, so the worker's later stopped report always comes
        // after it.
        _health.OnRecorderStarted();
        try
        {
            _workerThread.Start();
        }
        catch
        {
            // If the thread cannot start, nothing will ever drain the queue. Intake is shut and
            // the queue is disposed before the exception is rethrown.
            Volatile.Write(ref _accepting, 0);
            Interlocked.Exchange(ref _faulted, 1);
            DisposeQueueOnce();
            throw;
        }
    }

    public void WriteSamples(float[] buffer, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The unsigned cast also rejects negative counts, because they become very large values.
        if ((uint)count > (uint)buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (count == 0 || Volatile.Read(ref _accepting) == 0)
        {
            return;
        }

        // `checked` throws instead of wrapping if the byte size overflows. `Rent` may return a
        // larger array, so the real byte count travels with the block.
        int byteCount = checked(count * sizeof(float));
        byte[] raw = _pool.Rent(byteCount);
        Buffer.BlockCopy(buffer, 0, raw, 0, byteCount);
        bool accepted;
        try
        {
            // Adding after `CompleteAdding` or disposal throws. Those exceptions are treated the
            // same as a full queue.
            accepted = _queue.TryAdd(new AudioBlock(raw, byteCount));
        }
        catch (ObjectDisposedException)
        {
            accepted = false;
        }
        catch (InvalidOperationException)
        {
            accepted = false;
        }

        // A rejected buffer is returned to the pool here, because the worker will never see it.
        if (!accepted)
        {
            _pool.Return(raw);
            // A rejection counts as a drop only while the recorder is still accepting. Rejections
            // caused by shutdown are not counted.
            bool dropped = Volatile.Read(ref _accepting) != 0;
            _health.UpdateRecorder(SafeQueueCount(), dropped);
            return;
        }

        _health.UpdateRecorder(SafeQueueCount(), false);
    }

    private void ProcessQueue()
    {
        try
        {
            // Blocks until a block arrives. The loop ends only after `CompleteAdding` has been
            // called and the queue is empty.
            foreach (AudioBlock block in _queue.GetConsumingEnumerable())
            {
                _health.UpdateRecorder(SafeQueueCount(), false);
                try
                {
                    // Opens a file on the first block and again after each rotation, because
                    // `Rotate` sets `_writer` back to null.
                    _writer ??= StartNewFile();
                    Stream stream = _writer;
                    // The raw float bytes go to the encoder, which reads them according to
                    // `_format`.
                    stream.Write(block.Buffer, 0, block.Length);
                    // Checks the size of the encoded file after the write, so a file can pass
                    // `_maxBytes` by the output of one block.
                    if (_rotate && _fileStream!.Length >= _maxBytes)
                    {
                        Rotate();
                    }
                }
                finally
                {
                    _pool.Return(block.Buffer);
                }
            }
        }
        catch (Exception)
        {
            // On any error, intake stops, the failure is reported only once, and the queue is
            // completed so producers' `TryAdd` fails. Pending buffers go back to the pool.
            Volatile.Write(ref _accepting, 0);
            if (Interlocked.Exchange(ref _faulted, 1) == 0)
            {
                _health.OnRecorderFailure();
            }

            try
            {
                _queue.CompleteAdding();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            ReturnQueuedBlocks();
        }
        finally
        {
            // Runs after both normal completion and failure, so leftover buffers, the open file
            // and the queue are always released here.
            Volatile.Write(ref _accepting, 0);
            ReturnQueuedBlocks();
            _health.OnRecorderStopped();
            CloseCurrentFile();
            DisposeQueueOnce();
        }
    }

    private LameMP3FileWriter StartNewFile()
    {
        // A local timestamp plus a per-instance sequence number names the file.
        // `FileMode.CreateNew` throws if the name already exists, which faults the worker.
        string now = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        int sequence = Interlocked.Increment(ref _fileSequence);
        string file = Path.Combine(_config.RecordingPath, $"SO2R_{now}_{sequence:D4}.mp3");
        _fileStream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // Any mode other than `Cbr` encodes with a VBR preset.
        if (_mode != AudioConfig.Mp3EncodingMode.Cbr)
        {
            return new LameMP3FileWriter(_fileStream, _format, SelectVbrPreset());
        }

        return new LameMP3FileWriter(_fileStream, _format, _bitrate);
    }

    /// <summary>
    /// For example, quality 4 maps to V2, any value of 1 or less to V0, and anything above 7 to V6.
    /// </summary>
    private LAMEPreset SelectVbrPreset() => _vbrQuality switch
    {
        <= 1 => LAMEPreset.V0,
        <= 3 => LAMEPreset.V1,
        <= 5 => LAMEPreset.V2,
        <= 7 => LAMEPreset.V4,
        _ => LAMEPreset.V6
    };

    private void Rotate()
    {
        CloseCurrentFile();
    }

    private void CloseCurrentFile()
    {
        // Flush, encoder dispose and stream dispose each have their own try, so a failure in one
        // still lets the later steps release the file.
        try
        {
            _writer?.Flush();
        }
        catch (Exception)
        {
            // Let the dispose below physically close the native encoder and file.
        }

        try
        {
            _writer?.Dispose();
        }
        catch (Exception)
        {
            // Closing the file below releases the handle even if Lame's final flush threw.
        }

        _writer = null;
        try
        {
            _fileStream?.Dispose();
        }
        catch (Exception)
        {
            // A failed file close has nothing to report to the audio/UI caller.
        }

        _fileStream = null;
    }

    private int SafeQueueCount()
    {
        try
        {
            // `Count` throws once the queue has been disposed, so 0 is reported instead.
            return _queue.Count;
        }
        catch (ObjectDisposedException)
        {
            return 0;
        }
    }

    private void ReturnQueuedBlocks()
    {
        try
        {
            while (_queue.TryTake(out AudioBlock block))
            {
                _pool.Return(block.Buffer);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void DisposeQueueOnce()
    {
        // Whichever of the worker, the constructor or `Dispose` gets here first disposes the
        // queue. Later calls return without doing anything.
        if (Interlocked.Exchange(ref _queueDisposed, 1) != 0)
        {
            return;
        }

        _queue.Dispose();
    }

    public void Dispose()
    {
        // A second `Dispose` call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Volatile.Write(ref _accepting, 0);
        try
        {
            // Completing the queue lets the worker drain the remaining blocks and leave its loop.
            _queue.CompleteAdding();
        }
        catch (ObjectDisposedException)
        {
            // The queue is already disposed, which means the worker has finished its cleanup.
            _health.OnRecorderStopped();
            return;
        }
        catch (InvalidOperationException)
        {
        }

        // If the worker does not finish within `ShutdownTimeout`, the queue is not disposed here,
        // because the worker is still using it.
        if (_workerThread.IsAlive && !_workerThread.Join(ShutdownTimeout))
        {
            // The worker may still be blocked in LAME I/O; leave the queue and the
            // file for it to release when it finishes.
            ReturnQueuedBlocks();
            _health.UpdateRecorder(0, false);
            return;
        }

        _health.OnRecorderStopped();
        DisposeQueueOnce();
    }

    /// <summary>
    /// `Length` is the valid byte count. `Buffer` may be longer because it comes from the pool.
    /// </summary>
    private readonly record struct AudioBlock(byte[] Buffer, int Length);
}
