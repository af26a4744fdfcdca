namespace So2rAudio;

/// <summary>
/// A value snapshot of stream-level loss counters.
/// </summary>
public readonly record struct AudioBufferStatistics(
    long UnderrunSamples,
    long OverflowSamples);
