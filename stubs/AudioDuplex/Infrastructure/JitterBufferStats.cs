// Stand-in for the AudioDuplex network-audio library (not served): what the RX pipeline counts.
namespace AudioDuplex.Infrastructure;

public sealed record JitterBufferStats(long FramesReceived, long FramesDecoded, long DecodeErrors, long SamplesOut);
