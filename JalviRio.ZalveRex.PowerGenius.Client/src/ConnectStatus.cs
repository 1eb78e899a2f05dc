/*
 * Connection states that Device's worker sets and reports through OnStatusUpdated.
 */
namespace JalviRio.ZalveRex.PowerGenius.Client
{
    public enum ConnectStatus
    {
        Connecting,
        Connected,
        Unauthorized,
        Reconnecting
    }
}
