// Stand-in for the AudioDuplex network-audio library (not served): the stream ids a frame carries.
namespace AudioDuplex.Common;

public enum AudioStreamId : byte
{
    Audio = 1,
    Microphone = 2,
    TxAudioA = 3
}
