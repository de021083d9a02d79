/*
 * Actor flags are distinct powers of two, so they combine bitwise; IsMaster aliases Master.
 */
namespace Notifier.protocol
{
    public enum ActorFlag
    {
        Editor = 1,
        Dublicate = 2,
        Ignore = 4,
        Master = 8,
        IsMaster = Master,
        DisableCameraShare = 16,
        DisableIssues = 32,
    }
}
