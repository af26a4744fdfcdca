/*
 * UI copies of the gains, mutes and crossfeeds, with the same defaults as AudioConfig's, plus a
 * splash timeout, input linking and a file logging flag.
 */
namespace So2rCommon
{
    public sealed class UiRuntimeConfig
    {
        public int SplashTimeoutMs { get; set; } = 2000;

        public float InputAGain { get; set; } = 1.0f;
        public float InputBGain { get; set; } = 1.0f;
        public float OutputGain { get; set; } = 1.0f;

        public bool MuteA { get; set; } = false;
        public bool MuteB { get; set; } = false;
        public bool LinkInputs { get; set; } = false;

        public float CrossAtoR { get; set; } = 0f;
        public float CrossBtoL { get; set; } = 0f;

        public bool EnableFileLogging { get; set; } = false;
    }
}
