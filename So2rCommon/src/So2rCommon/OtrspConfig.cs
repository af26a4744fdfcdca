/*
 * Separate TCP and serial settings: TCP starts enabled on port 12060, serial starts disabled with
 * no port name.
 */
namespace So2rCommon
{
    public sealed class OtrspTcpConfig
    {
        public bool Enabled { get; set; } = true;
        public int Port { get; set; } = 12060;
    }

    public sealed class OtrspSerialConfig
    {
        public bool Enabled { get; set; } = false;
        public string PortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
    }
}
