/*
 * Gives client connection states fixed values 0 to 9, keeping stored numbers stable.
 */
namespace amazon.lib.Notifier
{
    public enum ClientState
    {
        Uninitialized = 0,
        Connecting = 1,
        Connected = 2,
        Authenticating = 3,
        JoinedLobby = 4,
        Joining = 5,
        Joined = 6,
        Leaving = 7,
        Disconnecting = 8,
        Disconnected = 9,
    }
}
