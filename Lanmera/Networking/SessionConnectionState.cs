/*
 * Connection states of a session client, from disconnected through allocating, connecting,
 * negotiating and waiting for a baseline to active, plus reconnecting, expired and failed.
 */
namespace Lanmera.Networking
{
    public enum SessionConnectionState
    {
        Disconnected = 0,
        Allocating = 1,
        Connecting = 2,
        Negotiating = 3,
        WaitingForBaseline = 4,
        Active = 5,
        Reconnecting = 6,
        Expired = 7,
        Failed = 8,
    }
}
