/*
 * Defines the numeric codes of a notifier protocol: argument ids, camera-share commands, event
 * kinds, operations, property ids and return codes. Every enum starts at 1, so a zero default
 * matches no named member.
 */
namespace Notifier.protocol
{
    public enum ArgId
    {
        Room = 1,
        Auth = 2,
        CameraShareCommand = 3,
        CameraShareMaster = 4,
        CameraShareSlave = 5,
        Guid = 6,
    }
    public enum CameraShareCommandEnum
    {
        Join = 1,
        SlaveBreak = 2,
        MasterBreak = 3,
        Swap = 4,
    }
    public enum EventEnum
    {
        Join = 1,
        Leave = 2,
        Props = 3,
        CameraPosition = 4,
        CameraRequest_Join = 5,
        CameraAnswer_Join_Cancel = 6,
        CameraRequest_Swap = 7,
        CameraRequest_Swap_Cancel = 8,
        CameraAnswer_Swap_Cancel = 9,
        Marker_Operation = 10,
        Viewpoint_Operation = 11,
        Project_Operation = 12,
    }

    public enum OperationEnum
    {
        Authenticate = 1,
        Join = 2,
        Leave = 3,
        CameraShare = 4,
        Unique = 5,
    }

    /// <summary>
    /// Values jump from 3 to 11 and then run consecutively to 25, so ids must be matched by number,
    /// not by position.
    /// </summary>
    public enum PropertyId
    {
        NickName = 1,
        ActorFlags = 2,
        MasterCameraActorID = 3,
        SemanticsTable = 11,
        FirstName = 12,
        LastName = 13,
        FOV = 14,
        VisibilityDistance = 15,
        CameraHeight = 16,
        BacklightObject = 17,
        ShowObjectInfo = 18,
        ClippingPlane = 19,
        AvatarUrl = 20,
        EMail = 21,
        SheetPort = 22,
        SheetPortPosition = 23,
        BacklightObjects = 24,
        Isolate = 25,
    }

    /// <summary>
    /// Only failure cases are named here; no member stands for success.
    /// </summary>
    public enum ReturnEnum
    {
        OperationNotAllowedInCurrentState = 1,
        AuthenticationFailed = 2,
        Exception = 3,
    }
}
