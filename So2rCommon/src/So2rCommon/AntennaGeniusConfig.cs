/*
 * Settings for the Antenna Genius link, off by default: a UDP listen endpoint, a remote host and
 * port, optional per-radio IP mapping values and a log line limit.
 */
namespace So2rCommon
{
    public sealed class AntennaGeniusConfig
    {
        // Dormant so pre-radio-coupling installs are unaffected until enabled.
        public bool Enabled { get; set; }

        public string UdpListenIp { get; set; } = "0.0.0.0";

        public int UdpListenPort { get; set; } = 12060;

        public string AgHost { get; set; } = "192.168.1.50";

        public int AgPort { get; set; } = 9007;

        public bool UseIpRadioMapping { get; set; } = false;

        public string Radio1Ip { get; set; } = "";

        public string Radio2Ip { get; set; } = "";

        public int LogMaxLines { get; set; } = 200;
    }
}
