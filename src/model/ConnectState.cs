/*
 * Connection states: not connected, connecting, connected.
 */
namespace RalviTia.model
{
    public enum ConnectState
    {
        noConnect,
        Connecting,
        Connected,
    }
}
