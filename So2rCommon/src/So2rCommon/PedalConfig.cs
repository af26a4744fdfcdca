/*
 * Settings for the pedal section: an enable flag, the server type, the COM port, poll and debounce
 * times, two independent per-radio rigctld blocks and ESP32 keepalive values.
 */
namespace So2rCommon
{
    public sealed class PedalRadioConfig
    {
        public bool Enabled { get; set; } = false;
        public int AssignedPedal { get; set; } = 1;
        public string RigctldHost { get; set; } = "127.0.0.1";
        public int RigctldPort { get; set; } = 4532;
        public int RigctldTimeoutMs { get; set; } = 2000;
        public bool RigctldAutoReconnect { get; set; } = true;
        public int RigctldReconnectDelayMs { get; set; } = 3000;
    }

    public sealed class Esp32KeepaliveConfig
    {
        public bool SendKeepalive { get; set; } = true;
        public int KeepaliveIntervalMs { get; set; } = 10000;
    }

    public sealed class PedalConfig
    {
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// Checked when loading; a saved number naming neither member makes the whole file fail.
        /// </summary>
        public PttServerType PttServerType { get; set; } = PttServerType.Rigctld;
        public string ComPort { get; set; } = "COM5";
        public int PollMs { get; set; } = 10;
        public int DebounceMs { get; set; } = 40;

        /// <summary>
        /// Both radios start with identical defaults, including AssignedPedal 1, until one is
        /// changed.
        /// </summary>
        public PedalRadioConfig Radio1 { get; set; } = new();
        public PedalRadioConfig Radio2 { get; set; } = new();

        public bool TxInhibitOnDisconnect { get; set; } = true;
        public bool EnableEscPanic { get; set; } = true;

        public Esp32KeepaliveConfig Esp32 { get; set; } = new();
    }
}
