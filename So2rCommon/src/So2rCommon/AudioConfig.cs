/*
 * Defines the audio settings: device IDs, gains, mutes and crossfeeds, TX equalizer, compressor
 * and bandpass values, listening effects, MP3 recording options, source types and Opus parameters.
 * Each network input and TX radio owns its own NetworkAudioConfig, so editing one leaves the
 * others as they were. ConfigFileStore refuses a loaded file whose source types or MP3 mode are
 * not defined members.
 */
namespace So2rCommon
{
    /// <summary>
    /// Endpoint, reconnect and buffer values for one network audio stream. All four instances in
    /// AudioConfig start with the same host, ports and timings, so each must be set on its own.
    /// </summary>
    public sealed class NetworkAudioConfig
    {
        public string Host { get; set; } = "127.0.0.1";
        public int RxPort { get; set; } = 5002;
        public int TxPort { get; set; } = 5001;
        public bool AutoReconnect { get; set; } = true;
        public int ReconnectDelayMs { get; set; } = 3000;
        public int BufferCapacityMs { get; set; } = 100;
    }

    public sealed class AudioConfig
    {
        /// <summary>
        /// The store's JSON options set no enum converter, so Cbr is saved as 0 and Vbr as 1.
        /// Reordering these members would change what existing files mean.
        /// </summary>
        public enum Mp3EncodingMode { Cbr, Vbr }

        /// <summary>
        /// A const is not a serialized property, so it never appears in the file. SampleRate also
        /// defaults to 48000 but is saved and can differ.
        /// </summary>
        public const int NetworkAudioSampleRate = 48000;

        public string InputADeviceId { get; set; } = "";
        public string InputBDeviceId { get; set; } = "";
        public string StereoSplitDeviceId { get; set; } = "";
        public string OutputDeviceId { get; set; } = "";

        public bool EnableTxAudio { get; set; } = false;
        public bool DirectPttMode { get; set; } = false;
        public bool SingleRadioMode { get; set; } = false;
        public int SampleRate { get; set; } = 48000;
        public int BufferMs { get; set; } = 100;
        public int WasapiLatencyMs { get; set; } = 20;

        public string MicDeviceId { get; set; } = "";
        public string Radio1TxDeviceId { get; set; } = "";
        public string Radio2TxDeviceId { get; set; } = "";
        public int MicCaptureBufferMs { get; set; } = 100;
        public int TxLatencyMs { get; set; } = 20;
        public float MicGain { get; set; } = 1.0f;

        public bool TxEqEnabled { get; set; } = false;
        public float TxEqBand1GainDb { get; set; } = 0f;
        public float TxEqBand1Freq { get; set; } = 500f;
        public float TxEqBand1Q { get; set; } = 1.0f;
        public float TxEqBand2GainDb { get; set; } = 0f;
        public float TxEqBand2Freq { get; set; } = 2000f;
        public float TxEqBand2Q { get; set; } = 1.0f;
        public bool TxCompressorEnabled { get; set; } = false;
        public float TxCompressorThresholdDb { get; set; } = -18f;
        public float TxCompressorRatio { get; set; } = 3f;
        public float TxCompressorAttackMs { get; set; } = 10f;
        public float TxCompressorReleaseMs { get; set; } = 100f;
        public float TxCompressorMakeupDb { get; set; } = 0f;
        public bool TxBandpassEnabled { get; set; } = true;
        public float TxLowCutHz { get; set; } = 300f;
        public float TxHighCutHz { get; set; } = 3000f;

        public bool MuteA { get; set; } = false;
        public bool MuteB { get; set; } = false;
        /// <summary>
        /// UiRuntimeConfig holds its own gains, mutes and crossfeeds with the same defaults, and
        /// nothing in this class keeps the two copies in step.
        /// </summary>
        public float CrossAtoR { get; set; } = 0f;
        public float CrossBtoL { get; set; } = 0f;

        public bool FocusMonoSingleEar { get; set; } = false;
        public bool EnableInterauralDelay { get; set; } = false;
        public bool EnableBinaural { get; set; } = false;
        public bool EnableNoiseReductionA { get; set; } = false;
        public bool EnableNoiseReductionB { get; set; } = false;
        public bool CwEnhancer { get; set; } = false;

        public float InputAGain { get; set; } = 1.0f;
        public float InputBGain { get; set; } = 1.0f;
        public float OutputGain { get; set; } = 1.0f;

        public int InterauralDelayMs { get; set; } = 4;
        public float BinauralStrength { get; set; } = 0.5f;
        public float NoiseReductionStrengthA { get; set; } = 0.8f;
        public float NoiseReductionMakeupA { get; set; } = 1.0f;
        public float NoiseReductionStrengthB { get; set; } = 0.8f;
        public float NoiseReductionMakeupB { get; set; } = 1.0f;
        public float CwToneHz { get; set; } = 700f;
        public float CwStrength { get; set; } = 0.5f;

        public bool EnableRecording { get; set; } = false;
        public string RecordingPath { get; set; } = "Recordings";
        public bool RotateRecording { get; set; } = true;
        public long MaxFileSizeMb { get; set; } = 100;
        public Mp3EncodingMode Mp3Mode { get; set; } = Mp3EncodingMode.Cbr;
        public int Mp3BitrateKbps { get; set; } = 64;
        public int Mp3VbrQuality { get; set; } = 5;

        /// <summary>
        /// All three start as Local. A saved number outside Local, Network and StereoSplit makes
        /// the whole file fail to load.
        /// </summary>
        public AudioSourceType InputAType { get; set; } = AudioSourceType.Local;
        public AudioSourceType InputBType { get; set; } = AudioSourceType.Local;
        public AudioSourceType TxSourceType { get; set; } = AudioSourceType.Local;

        public NetworkAudioConfig InputANetwork { get; set; } = new NetworkAudioConfig();
        public NetworkAudioConfig InputBNetwork { get; set; } = new NetworkAudioConfig();
        public NetworkAudioConfig TxRadio1Network { get; set; } = new NetworkAudioConfig();
        public NetworkAudioConfig TxRadio2Network { get; set; } = new NetworkAudioConfig();
        public int OpusFrameMs { get; set; } = 20;
        public int OpusBitrate { get; set; } = 24000;
        public int OpusComplexity { get; set; } = 5;

        /// <summary>
        /// After loading, a null VoiceKeyer or a null Messages dictionary inside it is replaced
        /// with a new instance.
        /// </summary>
        public VoiceKeyerConfig VoiceKeyer { get; set; } = new VoiceKeyerConfig();
    }
}
