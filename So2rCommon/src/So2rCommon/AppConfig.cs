/*
 * Root settings object that ConfigFileStore stores as one JSON document. Each section starts as a
 * fresh instance, and loading replaces any section that the file sets to null.
 */
namespace So2rCommon
{
    public sealed class AppConfig
    {
        public AudioConfig Audio { get; set; } = new AudioConfig();
        public OtrspTcpConfig TcpOtrsp { get; set; } = new OtrspTcpConfig();
        public OtrspSerialConfig SerialOtrsp { get; set; } = new OtrspSerialConfig();
        public UiRuntimeConfig Ui { get; set; } = new UiRuntimeConfig();
        public PedalConfig Pedal { get; set; } = new PedalConfig();

        // Dormant until enabled, so existing configurations require no migration.
        public AntennaGeniusConfig AntennaGenius { get; set; } = new AntennaGeniusConfig();
    }
}
