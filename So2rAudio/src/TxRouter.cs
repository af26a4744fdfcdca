/*
 * Plays the transmit source on one or two radio output devices. In routed mode both outputs are
 * initialised with the same source, but at most the output matching the focus plays, and only
 * while PTT is on. Each focus or PTT change re-evaluates this under a lock. In direct PTT mode
 * playback starts in the constructor and focus and PTT calls are ignored.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using So2rControl;

namespace So2rAudio;

/// <summary>Routes TX audio to exactly one radio based on focus and PTT state.</summary>
internal sealed class TxRouter : IDisposable
{
    private readonly WasapiOut _outR1;
    private readonly WasapiOut? _outR2;
    private volatile TxFocus _focus;
    private volatile PttState _ptt = PttState.Off;
    private readonly bool _directPttMode;
    private bool _disposed = false;
    private readonly object _routingLock = new();

    public TxRouter(MMDevice radio1Speaker, MMDevice? radio2Speaker, IWaveProvider source, int latencyMs, bool directPttMode = false)
    {
        _directPttMode = directPttMode;

        // If opening radio 2 or any Init or Play call fails, the catch block stops and disposes
        // both outputs before rethrowing.
        _outR1 = new WasapiOut(radio1Speaker, AudioClientShareMode.Shared, true, latencyMs);
        try
        {
            _outR2 = radio2Speaker != null ? new WasapiOut(radio2Speaker, AudioClientShareMode.Shared, true, latencyMs) : null;

            if (_directPttMode)
            {
                // With two radios each output is fed from one side of the splitter rather than
                // both reading the source.
                if (_outR2 != null)
                {
                    // Dual-radio direct PTT mode: both radios play the same mic signal simultaneously
                    var splitter = new MicSplitter(source);
                    _outR1.Init(splitter.Primary);
                    _outR2.Init(splitter.Secondary);
                    _outR2.Play();
                }
                else
                {
                    _outR1.Init(source);
                }
                _outR1.Play();
            }
            else
            {
                // Normal single/dual radio mode: both controlled by routing
                _outR1.Init(source);
                _outR2?.Init(source);
            }
        }
        catch
        {
            try { _outR2?.Stop(); } catch { }
            try { _outR1.Stop(); } catch { }
            try { _outR2?.Dispose(); } catch { }
            try { _outR1.Dispose(); } catch { }
            throw;
        }
    }

    public void SetFocus(TxFocus focus)
    {
        if (_directPttMode) return; // Ignore focus changes in direct PTT mode

        lock (_routingLock)
        {
            if (_disposed) return;

            _focus = focus;
            UpdateRoutingLocked();
        }
    }

    public void SetPtt(PttState ptt)
    {
        if (_directPttMode) return; // Ignore router PTT in direct PTT mode

        lock (_routingLock)
        {
            if (_disposed) return;

            _ptt = ptt;
            UpdateRoutingLocked();
        }
    }

    /// <summary>
    /// Must be called with the lock held. Both outputs are stopped first and then at most one
    /// restarts. With PTT On, focus Radio2 plays radio 2 only if it exists, and any focus other
    /// than Radio1 or Radio2 plays nothing.
    /// </summary>
    private void UpdateRoutingLocked()
    {
        _outR1.Stop();
        _outR2?.Stop();

        if (_ptt == PttState.Off)
            return;

        switch (_focus)
        {
            case TxFocus.Radio1: _outR1.Play(); break;
            case TxFocus.Radio2: _outR2?.Play(); break;
        }
    }

    public void Dispose()
    {
        lock (_routingLock)
        {
            if (_disposed) return;
            // The flag is set inside the lock, so later SetFocus and SetPtt calls return without
            // touching disposed outputs.
            _disposed = true;

            try { _outR1.Stop(); } catch { }
            try { _outR2?.Stop(); } catch { }

            try { _outR1.Dispose(); } catch { }
            try { _outR2?.Dispose(); } catch { }
        }
    }
}
