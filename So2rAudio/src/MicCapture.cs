/*
 * Captures a WASAPI device in shared, event-driven mode and writes each captured block into a 30
 * ms buffer that consumers read through `WaveProvider`. Callbacks enter through a lock-protected
 * counter. Stopping sets `_stopStarted`, unsubscribes, stops the device, and waits until the
 * counter reaches zero before touching anything else. `_stopCompleted` lets a concurrent `Stop`
 * caller wait for the first caller to finish. `Dispose` stops capture first, then disposes the
 * capture object and the event.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace So2rAudio;

internal sealed class MicCapture : IDisposable
{
    private readonly WasapiCapture _cap;
    private readonly BufferedWaveProvider _buffer;
    private readonly object _callbackGate = new();
    private readonly ManualResetEventSlim _stopCompleted = new(false);
    private int _activeCallbacks;
    private int _stopStarted;
    private int _disposed;

    public IWaveProvider WaveProvider => _buffer;

    public MicCapture(string deviceId, int captureBufferMs)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(deviceId);
        _cap = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: captureBufferMs)
        {
            ShareMode = AudioClientShareMode.Shared
        };
        // With `DiscardOnBufferOverflow` set, samples beyond the 30 ms buffer are dropped instead
        // of making `AddSamples` throw.
        _buffer = new BufferedWaveProvider(_cap.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromMilliseconds(30)
        };
        try
        {
            _cap.DataAvailable += OnDataAvailable;
            _cap.RecordingStopped += OnRecordingStopped;
            _cap.StartRecording();
        }
        catch
        {
            // Mark the stop as started before unsubscribing and draining accepted
            // callbacks, so a late notification is ignored.
            Interlocked.Exchange(ref _stopStarted, 1);
            _cap.DataAvailable -= OnDataAvailable;
            _cap.RecordingStopped -= OnRecordingStopped;
            try
            {
                _cap.StopRecording();
            }
            catch
            {
                // Preserve the original activation failure for diagnostics.
            }

            // Waits for callbacks already inside `OnDataAvailable` to finish before the capture
            // object is disposed.
            WaitForCallbacksToDrain();
            _stopCompleted.Set();
            try
            {
                _cap.Dispose();
            }
            catch
            {
            }

            _stopCompleted.Dispose();
            // Rethrows the original activation exception after cleanup.
            throw;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Once stop has started, new callbacks return without writing to the buffer.
        if (!TryEnterCallback())
        {
            return;
        }

        try
        {
            _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        }
        catch (Exception)
        {
            // A failed buffer write drops this capture block.
        }
        finally
        {
            ExitCallback();
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Stop();
        try
        {
            _cap.Dispose();
        }
        finally
        {
            _stopCompleted.Dispose();
        }
    }

    private void Stop()
    {
        // Only the first caller performs the stop. Any later caller blocks until that stop has
        // completed.
        if (Interlocked.CompareExchange(ref _stopStarted, 1, 0) != 0)
        {
            _stopCompleted.Wait();
            return;
        }

        try
        {
            _cap.DataAvailable -= OnDataAvailable;
            _cap.RecordingStopped -= OnRecordingStopped;
            try
            {
                _cap.StopRecording();
            }
            catch (Exception)
            {
                // A device already stopped/removed has no recoverable detail for the audio thread.
            }

            WaitForCallbacksToDrain();
        }
        finally
        {
            // Set in `finally` so waiting callers are released even if unsubscribing or draining
            // throws.
            _stopCompleted.Set();
        }
    }

    private bool TryEnterCallback()
    {
        lock (_callbackGate)
        {
            // The check and the increment happen under the same lock that the drain waits on. A
            // callback is either refused here or counted before the drain can see a count of zero.
            if (Volatile.Read(ref _stopStarted) != 0)
            {
                return false;
            }

            _activeCallbacks++;
            return true;
        }
    }

    private void ExitCallback()
    {
        lock (_callbackGate)
        {
            _activeCallbacks--;
            // Waiters are woken only when the last active callback leaves.
            if (_activeCallbacks == 0)
            {
                Monitor.PulseAll(_callbackGate);
            }
        }
    }

    private void WaitForCallbacksToDrain()
    {
        lock (_callbackGate)
        {
            // The loop checks the count again after each wake, so the drain returns only at zero.
            while (_activeCallbacks != 0)
            {
                Monitor.Wait(_callbackGate);
            }
        }
    }
}
