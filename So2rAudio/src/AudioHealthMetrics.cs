/*
 * Mutable holder for audio health counters and recorder flags; AudioEngineService.GetHealth passes
 * a caller-supplied instance to the health service's Snapshot method rather than returning a new
 * object.
 */
using System;

namespace So2rAudio;

/// <summary>
/// Public fields rather than properties, so the snapshot call can write each value directly into
/// the caller's instance.
/// </summary>
public sealed class AudioHealthMetrics {
    public long ReadCalls;
    public long ExpectedFrames;
    public long ActualFrames;
    public long Underruns;
    public long Overruns;
    public long LostFrames;
    public long MaxReadGapMs;
    public long LastReadGapMs;
    public long RecentUnderruns;
    public long RecentLostFrames;
    public long RecorderQueueDepth;
    public long RecorderDrops;
    public long RecorderQueueMax;
    public long RecorderFailures;
    public bool RecorderActive;
    public bool RecorderFaulted;
    public DateTime LastUpdateUtc;
}
