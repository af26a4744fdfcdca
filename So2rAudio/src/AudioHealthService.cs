/*
 * Collects counters for the audio read loop, the input buffer and the recorder, using only
 * Interlocked and Volatile operations so the audio thread, the recorder worker and the reader of
 * `Snapshot` never lock. `OnReadStart` moves a 50-slot rolling window forward, and each later
 * underrun or lost-frame report adds to whichever slot is current at that moment. The first
 * `OnReadStart` call only stores a timestamp, so no gap or window slot exists until the second
 * read. `Snapshot` copies the totals and the window into an `AudioHealthMetrics`. Each field is
 * read on its own, so the copied values may come from slightly different moments.
 */
using System.Diagnostics;

namespace So2rAudio;

internal sealed class AudioHealthService
{
    private long _readCalls;
    private long _expectedFrames;
    private long _actualFrames;
    private long _underruns;
    private long _overruns;
    private long _lostFrames;
    private long _lastGapMs;
    private long _recQueueDepth;
    private long _recDrops;
    private long _recQueueMax;
    private long _recFailures;
    private int _recActive;
    private int _recFaulted;
    private const int WindowSize = 50;
    /// <summary>
    /// The three arrays share the same slot index, so one slot holds the gap, underruns and lost
    /// frames for one read interval.
    /// </summary>
    private readonly long[] _recentGaps = new long[WindowSize];
    private readonly long[] _recentUnderruns = new long[WindowSize];
    private readonly long[] _recentLostFrames = new long[WindowSize];
    /// <summary>
    /// A running count that is never wrapped. Only the value modulo `WindowSize` selects a slot.
    /// </summary>
    private long _windowSlot;
    private long _lastReadTicks;

    public void OnReadStart(int expectedFrames)
    {
        Interlocked.Increment(ref _readCalls);
        Interlocked.Add(ref _expectedFrames, expectedFrames);
        long now = Stopwatch.GetTimestamp();
        long last = Interlocked.Exchange(ref _lastReadTicks, now);
        // On the first call `_lastReadTicks` is still 0, so there is no previous read to measure a
        // gap from.
        if (last != 0)
        {
            // Converts ticks to whole milliseconds, rounding down. For example, with a frequency
            // of 10,000,000 ticks per second, a difference of 215,000 ticks gives 21 ms.
            long gap = (now - last) * 1000 / Stopwatch.Frequency;
            Interlocked.Exchange(ref _lastGapMs, gap);
            // The counter is incremented before it is used, so the first gap goes into slot 1 and
            // slot 0 is first written on the 50th gap. After that, each new read overwrites the
            // oldest slot.
            int slot = (int)(Interlocked.Increment(ref _windowSlot) % WindowSize);
            Interlocked.Exchange(ref _recentGaps[slot], gap);
            // Reset counters for the new slot so the rolling sums stay accurate.
            Interlocked.Exchange(ref _recentUnderruns[slot], 0);
            Interlocked.Exchange(ref _recentLostFrames[slot], 0);
        }
    }

    public void OnReadComplete(int actualFrames)
    {
        Interlocked.Add(ref _actualFrames, actualFrames);
        // A read that returns no frames counts as one underrun, however many frames were expected.
        if (actualFrames == 0)
        {
            Interlocked.Increment(ref _underruns);
            // Reads the slot without advancing it, so this underrun is credited to the interval
            // that the latest `OnReadStart` opened.
            int slot = (int)(Interlocked.Read(in _windowSlot) % WindowSize);
            Interlocked.Increment(ref _recentUnderruns[slot]);
        }
    }

    public void OnLostFrames(int frames)
    {
        Interlocked.Add(ref _lostFrames, frames);
        int slot = (int)(Interlocked.Read(in _windowSlot) % WindowSize);
        Interlocked.Add(ref _recentLostFrames[slot], frames);
    }

    public void OnInputBufferActivity(long underrunSamples, long overflowSamples)
    {
        // Any nonzero underrun amount adds exactly one underrun event. The sample count itself is
        // not kept.
        if (underrunSamples > 0)
        {
            Interlocked.Increment(ref _underruns);
            int slot = (int)(Interlocked.Read(in _windowSlot) % WindowSize);
            Interlocked.Increment(ref _recentUnderruns[slot]);
        }

        if (overflowSamples > 0)
        {
            Interlocked.Increment(ref _overruns);
            // Overflowed samples are added to the same lost-frames total that `OnLostFrames`
            // feeds, so both sources show as one figure.
            Interlocked.Add(ref _lostFrames, overflowSamples);
            int slot = (int)(Interlocked.Read(in _windowSlot) % WindowSize);
            Interlocked.Add(ref _recentLostFrames[slot], overflowSamples);
        }
    }

    public void UpdateRecorder(int depth, bool dropped)
    {
        Interlocked.Exchange(ref _recQueueDepth, depth);
        InterlockedExtensions.Max(ref _recQueueMax, depth);
        if (dropped)
        {
            Interlocked.Increment(ref _recDrops);
            // A dropped recorder block also raises the general overrun count, not only
            // `_recDrops`.
            Interlocked.Increment(ref _overruns);
        }
    }

    public void OnRecorderStarted()
    {
        Interlocked.Exchange(ref _recQueueDepth, 0);
        // Clearing the fault flag before marking the recorder active means a restarted recorder
        // never reports active and faulted together.
        Volatile.Write(ref _recFaulted, 0);
        Volatile.Write(ref _recActive, 1);
    }

    public void OnRecorderFailure()
    {
        Interlocked.Increment(ref _recFailures);
        // Failure also marks the recorder inactive, because its worker no longer accepts blocks.
        Volatile.Write(ref _recFaulted, 1);
        Volatile.Write(ref _recActive, 0);
    }

    public void OnRecorderStopped()
    {
        Interlocked.Exchange(ref _recQueueDepth, 0);
        Volatile.Write(ref _recActive, 0);
    }

    public void Snapshot(AudioHealthMetrics target)
    {
        target.ReadCalls = Interlocked.Read(in _readCalls);
        target.ExpectedFrames = Interlocked.Read(in _expectedFrames);
        target.ActualFrames = Interlocked.Read(in _actualFrames);
        target.Underruns = Interlocked.Read(in _underruns);
        target.Overruns = Interlocked.Read(in _overruns);
        target.LostFrames = Interlocked.Read(in _lostFrames);
        target.LastReadGapMs = Interlocked.Read(in _lastGapMs);
        target.RecorderQueueDepth = Interlocked.Read(in _recQueueDepth);
        target.RecorderDrops = Interlocked.Read(in _recDrops);
        target.RecorderQueueMax = Interlocked.Read(in _recQueueMax);
        target.RecorderFailures = Interlocked.Read(in _recFailures);
        target.RecorderActive = Volatile.Read(in _recActive) != 0;
        target.RecorderFaulted = Volatile.Read(in _recFaulted) != 0;

        // Slots that have never been written hold 0, so before 50 gaps exist the maximum and sums
        // cover only the slots filled so far.
        long maxGap = 0;
        long recentUnderruns = 0;
        long recentLostFrames = 0;
        for (int i = 0; i < WindowSize; i++)
        {
            long g = Interlocked.Read(in _recentGaps[i]);
            if (g > maxGap)
            {
                maxGap = g;
            }

            recentUnderruns += Interlocked.Read(in _recentUnderruns[i]);
            recentLostFrames += Interlocked.Read(in _recentLostFrames[i]);
        }

        target.MaxReadGapMs = maxGap;
        target.RecentUnderruns = recentUnderruns;
        target.RecentLostFrames = recentLostFrames;
        target.LastUpdateUtc = DateTime.UtcNow;
    }
}
