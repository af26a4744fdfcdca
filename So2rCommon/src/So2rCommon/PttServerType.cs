/*
 * Two server kinds, saved as 0 for Rigctld and 1 for Esp32Server.
 */
namespace So2rCommon
{
    public enum PttServerType
    {
        Rigctld,
        Esp32Server
    }
}
