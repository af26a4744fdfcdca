/*
 * Turns two mono blocks into interleaved stereo, one left/right pair per input sample, after
 * scaling each radio by its gain. Stereo and None put radio A left and radio B right, each ear
 * also getting the other radio by its cross factor plus half the binaural strength. Rx1Mono and
 * Rx2Mono carry one radio, in one ear only with single-ear focus; other modes give silence.
 * stereoOut needs 2 × frames samples.
 */
using So2rControl;

namespace So2rAudio;

/// <summary>
/// Mixes the two mono radio signals into interleaved left/right headphone audio per RX mode.
/// </summary>
internal sealed class So2rMixer
{
    private readonly int _sampleRate;

    public So2rMixer(int sampleRate) => _sampleRate = sampleRate;

    public void Mix(
        float[] a,
        float[] b,
        float[] stereoOut,
        int frames,
        float gainA,
        float gainB,
        float crossAtoR,
        float crossBtoL,
        RxAudioMode mode,
        bool singleEarFocus,
        bool binauralEnabled,
        float binauralStrength)
    {
        // Example: strength 0.4 and crossBtoL 0.1 put B into the left ear at 0.1 + 0.2 = 0.3 of
        // its gained level.
        float far = binauralEnabled ? binauralStrength * 0.5f : 0f;
        for (int i = 0; i < frames; i++)
        {
            float sa = a[i] * gainA;
            float sb = b[i] * gainB;
            float left, right;
            switch (mode)
            {
                case RxAudioMode.Stereo:
                case RxAudioMode.None: // as So2rOutputProvider: both radios heard
                    left = sa + sb * crossBtoL + sb * far;
                    right = sb + sa * crossAtoR + sa * far;
                    break;
                case RxAudioMode.Rx1Mono:
                    left = sa;
                    right = singleEarFocus ? 0f : sa;
                    break;
                case RxAudioMode.Rx2Mono:
                    left = singleEarFocus ? 0f : sb;
                    right = sb;
                    break;
                default:
                    left = 0f;
                    right = 0f;
                    break;
            }
            stereoOut[2 * i] = left;
            stereoOut[2 * i + 1] = right;
        }
    }
}
