/*
 * Message types for the guide system, in three shapes. Get requests carry an Action that the
 * subscribing system invokes with the answer. Commands such as SelectGuide, SetCurrentGuideTime or
 * StartStopGuideRecord carry an id or value for the system to apply. Notifications such as
 * GuidePlayStateChanged and CurrentGuideTimeChanged report state back to listeners. EventBase
 * returns early when a type has no subscribers, so a request raised while nothing listens never
 * invokes its callback, and with several subscribers it may be invoked more than once. Guides are
 * identified by Guid, and the selected and edited queries use Guid.Empty for no guide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// This structure use for transfer data about guide between add-on components.
[Serializable]
public class GuideInfo
{
    /// <summary>
    /// Every new GuideInfo draws a fresh random id at construction. An instance built to describe
    /// an existing guide therefore needs guideId assigned, or it carries an id unrelated to any
    /// other instance.
    /// </summary>
    public Guid guideId = Guid.NewGuid();
    /// <summary>
    /// Length of the guide track as a float, left at 0 until a sender fills it.
    /// </summary>
    public float guideLength;
    /// <summary>
    /// The placeholder stays when no name is assigned, so a receiver always has a non-null display
    /// name.
    /// </summary>
    public string literaryName = "No Name";
    /// <summary>
    /// Starts empty rather than null, so it can be shown or measured without a null check.
    /// </summary>
    public string description = string.Empty;
    /// <summary>
    /// Language code, "en" unless the sender sets another.
    /// </summary>
    public string language = "en";
    /// <summary>
    /// Lazy loading status that GetGuideInfo reports back; it starts false on a new instance.
    /// </summary>
    public bool isLoaded;
    /// <summary>
    /// False by default, like isLoaded.
    /// </summary>
    public bool isInternal;
    public string dataFileName;
    /// <summary>
    /// A plain Unity object reference that this data holder does not own. If the object is
    /// destroyed, the field stays set but compares equal to null under Unity's overloaded equality.
    /// </summary>
    public GameObject guideGameObject;
}

#region Guide-system interface

/// <summary>
/// Event notify all subscribers of GuideSystem that contains get-command about guides.
/// When delegate is called by GuideSystem that wil be list of available guids.
/// </summary>
public class GetGuideList : EventBase<GetGuideList>
{
    /// <summary>
    /// Invoked with the ids of the available guides. It is never called when no subscriber handles
    /// the request, so the sender should keep a default list.
    /// </summary>
    public Action<IList<Guid>> del;
}

/// <summary>
/// Event notify all subscribers of GuideSystem that contains command to get GUID of selected guide.
/// When delegate is called by GuideSystem that will be GUID of selected guide or Guid.Empty if nothing selected.
/// </summary>
public class GetSelectedGuide : EventBase<GetSelectedGuide>
{
    /// <summary>
    /// Receives Guid.Empty when nothing is selected, so a caller compares against Guid.Empty before
    /// looking the guide up.
    /// </summary>
    public Action<Guid> del;
}

/// <summary>
/// Event notify all subscribers of GuideSystem that contains command to get GUID of edited guide.
/// Edited guide is guide that will be used for recording new data for it.
/// When delegate is called by GuideSystem that will be GUID of edited guide or Guid.Empty if nothing in editing state.
/// </summary>
public class GetEditedGuide : EventBase<GetEditedGuide>
{
    /// <summary>
    /// Same contract as GetSelectedGuide.del, for the guide that is being recorded into. Guid.Empty
    /// means no guide is in editing state.
    /// </summary>
    public Action<Guid> del;
}

/// <summary>
/// Event notify all subscribers of GuideSystem that contains get-command about guide info.
/// When delegate is called by GuideSystem that will be all info about guide and lazy loading status of the info.
/// </summary>
public class GetGuideInfo : EventBase<GetGuideInfo>
{
    /// <summary>
    /// When delegate is called that will be GuideInfo that's hold various data about guide.
    /// </summary>
    public Action<GuideInfo> del;
    /// <summary>
    /// Guide id for which were demanded data.
    /// </summary>
    public Guid guideId;
    /// <summary>
    /// If true active lazy loading and booting required geodata.
    /// </summary>
    public bool needToLoad;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem about guide selection.
/// </summary>
public class SelectGuide : EventBase<SelectGuide>
{
    /// <summary>
    /// Guide id for selection.
    /// </summary>
    public Guid guideId;
}

/// <summary>
/// Event implements command from subscribers of the GuideSystem about guide internal selection.
/// </summary>
public class SelectInternalGuideByName : EventBase<SelectInternalGuideByName>
{
    // Guide name for internal selection.
    public string guideName;
}

/// <summary>
/// Event implements command from subscribers of the GuideSystem to preserve description that edited by user.
/// </summary>
public class SaveGuideDescription : EventBase<SaveGuideDescription>
{
    /// <summary>
    /// Guide data.
    /// </summary>
    public GuideInfo guide;
}

/// <summary>
/// Event implements command from subscribers of the GuideSystem about guide editing start.
/// GuideSystem can convert guidePlayer to guideRecorder and start filing with data.
/// </summary>
public class StartEditGuide : EventBase<StartEditGuide>
{
    /// <summary>
    /// Guide id for editing.
    /// </summary>
    public Guid guideId;
}

/// <summary>
/// Event implements command from subscribers of the GuideSystem about guide editing.
/// GuideSystem can convert guideRecorder to guidePlayer and preserve data.
/// </summary>
public class EndEditGuide : EventBase<EndEditGuide>
{
    /// <summary>
    /// Guide id for editing end.
    /// </summary>
    public Guid guideId;
}

/// <summary>
/// Event implements command from subscribers of the GuideSystem about guide deleting.
/// GuideSystem destroy some guide and release resources.
/// </summary>
public class DeleteGuide : EventBase<DeleteGuide>
{
    /// <summary>
    /// Guide id.
    /// </summary>
    public Guid guideId;
}

#endregion

#region Guide Player

/// <summary>
/// Event notify all subscribers of GuideSystem that contains command to get current time of guide player
/// </summary>
public class GetCurrentGuideTime : EventBase<GetCurrentGuideTime>
{
    /// <summary>
    /// Receives the player's current time. As with every request here, the callback does not run if
    /// nothing subscribes.
    /// </summary>
    public Action<float> del;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem about change guide player current time.
/// From GuideSystem guide player will causal QuideFollower about position changing.
/// Movement by guide fires CameraPositionChanged event.
/// </summary>
public class SetCurrentGuideTime : EventBase<SetCurrentGuideTime>
{
    /// <summary>
    /// New current time.
    /// </summary>
    public float guideTime;
}

/// <summary>
/// Event notify all subscribers of GuideSystem that contains get-command.
/// When delegate is called by GuideSystem that will be state of bounded player repeat property.
/// </summary>
public class GetGuidePlayerRepeat : EventBase<GetGuidePlayerRepeat>
{
    /// <summary>
    /// Receives the loop state that SetGuidePlayerRepeat.guideRepeat changes.
    /// </summary>
    public Action<bool> del;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem about loop option adjust for guide 
/// player component.
/// </summary>
public class SetGuidePlayerRepeat : EventBase<SetGuidePlayerRepeat>
{
    /// <summary>
    /// If true that guide play will be in repeat state.
    /// </summary>
    public bool guideRepeat;
}

/// <summary>
/// Event implements command form subscribers of the GuideSystem about rewinding player back.
/// </summary>
public class GuidePlayerBackward : EventBase<GuidePlayerBackward>
{
}

/// <summary>
/// Event implements command form subscribers of the GuideSystem about rewinding player forward.
/// </summary>
public class GuidePlayerForward : EventBase<GuidePlayerForward>
{
}

/// <summary>
/// Event notify all subscribers of GuideSystem that contains get-command.
/// When delegate is called by GuideSystem that will be current pause state of guide player.
/// </summary>
public class IsGuidePlayerPaused : EventBase<IsGuidePlayerPaused>
{
    /// <summary>
    /// True means paused. This is the opposite sense from GuidePlayPause.play and
    /// GuidePlayStateChanged.play, where true means playing.
    /// </summary>
    public Action<bool> del;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem about guide player (only) play state.
/// </summary>
public class GuidePlayPause : EventBase<GuidePlayPause>
{
    /// <summary>
    /// If true that play else pause.
    /// </summary>
    public bool play;
}

/// <summary>
/// GuideSystem notify all subscribers about guide player play state change.
/// </summary>
public class GuidePlayStateChanged : EventBase<GuidePlayStateChanged>
{
    /// <summary>
    /// If true that play else pause.
    /// </summary>
    public bool play;
    /// <summary>
    /// Guide id.
    /// </summary>
    public Guid guideId;
}

/// <summary>
/// GuideSystem notify all subscribers about guide player time change.
/// </summary>
public class CurrentGuideTimeChanged : EventBase<CurrentGuideTimeChanged>
{
    /// <summary>
    /// Old guide player time.
    /// </summary>
    public float oldTime;
    /// <summary>
    /// Current guide play time.
    /// </summary>
    public float newTime;
}

/// <summary>
/// GuideSystem notify all subscribers about selected guide change.
/// </summary>
public class SelectedGuideChanged : EventBase<SelectedGuideChanged>
{
    /// <summary>
    /// Guide id.
    /// </summary>
    public Guid guideId;
}

#endregion

#region Guide Recorder

// Methods for guids in recording mode:
/// <summary>
/// Event notify all subscribers of GuideSystem about guide record time change. In accordance
/// with position of camera the GuideSystem set and send record time
/// </summary>
public class GuideRecordTimeChanged : EventBase<GuideRecordTimeChanged>
{
    /// <summary>
    /// New record time.
    /// </summary>
    public float guideRecordTime;
}

/// <summary>
/// Temporary method.
/// Event notify all subscribers of GuideSystem to switch record camera state.
/// </summary>
public class GuideRecordStateChanged : EventBase<GuideRecordStateChanged>
{
    /// <summary>
    /// If true than record state active else switch to play mode.
    /// </summary>
    public bool recordActive;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem for transform info.
/// GuideStystem interpolate transform info on specified time from pack of recorded transforms.
/// </summary>
public class GetGuideTransformAtTime : EventBase<GetGuideTransformAtTime>
{
    /// <summary>
    /// Time in relation to the guide position pack.
    /// </summary>
    public float time;
    /// <summary>
    /// Callback with interpolated position and orientation.
    /// </summary>
    public Action<Vector3, Quaternion> callback;
}
#endregion

#region General purpose

/// <summary>
/// Event notify all subscribers of GuideSystem to export guids into
/// Asset Bundle pack format.
/// </summary>
public class ExportGuides : EventBase<ExportGuides>
{
    /// <summary>
    /// Guide id for exporting.
    /// </summary>
    public Guid[] guidesIds;
    /// <summary>
    /// Destination file for the exported bundle; it starts empty rather than null.
    /// </summary>
    public string bundleFilePath = string.Empty;
}

/// <summary>
/// For internal use in system. Guide system fired the event when guide track played first
/// time. Notify about the required integration check.
/// </summary>
public class GuideFirstPlayed : EventBase<GuideFirstPlayed>
{
    /// <summary>
    /// Id of the guide whose track was played for the first time.
    /// </summary>
    public Guid guideId;
}

/// <summary>
/// GuideSystem switch to new internal mode that hold track player mode with controls.
/// </summary>
public class StartGuidePlayer : EventBase<StartGuidePlayer>
{
}

/// <summary>
/// Event notify all subscribers of GuideSystem to close guide player or guide recorder mode and
/// switch to normal application mode.
/// </summary>
public class CloseGuidePlayer : EventBase<CloseGuidePlayer>
{
}

#endregion

#region Guide Record

/// <summary>
/// GuideSystem switch to new internal mode that hold track recorder mode with controls.
/// </summary>
public class StartGuideRecorder : EventBase<StartGuideRecorder>
{
}

/// <summary>
/// Event notify all subscribers of GuideSystem to switch to player mode.
/// </summary>
public class SwitchGuideRecorderToPlayer : EventBase<SwitchGuideRecorderToPlayer>
{
}

/// <summary>
/// GuideSystem notify all subscribers if guide recorder has not recorded data.
/// </summary>
public class GetGuideRecordReady : EventBase<GetGuideRecordReady>
{
    /// <summary>
    /// Receives the readiness flag for recording, which the summary ties to whether the recorder
    /// holds data yet.
    /// </summary>
    public Action<bool> del;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem about guide record state change.
/// </summary>
public class StartStopGuideRecord : EventBase<StartStopGuideRecord>
{
    /// <summary>
    /// If true that record else stop record.
    /// </summary>
    public bool guideRecord;
}

/// <summary>
/// Event notify all subscribers of GuideSystem. When delegate called that will be returned
/// current guide record state.
/// </summary>
public class GetGuideRecordState : EventBase<GetGuideRecordState>
{
    /// <summary>
    /// Receives the current record state, the value that StartStopGuideRecord.guideRecord switches.
    /// </summary>
    public Action<bool> del;
}

/// <summary>
/// Event implements command from subscribers of GuideSystem about cancel recording.
/// </summary>
public class CancelGuideRecord : EventBase<CancelGuideRecord>
{
}

#endregion

#region Guide UI

// This message is used by UIController to switch the mode of operation
public class GuideSystemClosed : EventBase<GuideSystemClosed>
{
}

/// <summary>
/// Event notify all subscribers of GuideSystem that available guids list was changed.
/// </summary>
public class RefreshGuidesList : EventBase<RefreshGuidesList>
{
}

/// <summary>
/// Event implements command from subscribers of guide system about new description.
/// </summary>
public class CreateGuideDescriptionFile : EventBase<CreateGuideDescriptionFile>
{
    // Path to a description file.
    public string filepath = string.Empty;
    // Selected language for a description file.
    public string language = string.Empty;
    // Name of a guide in data.
    public string name = string.Empty;
    // Data description.
    public string description = string.Empty;
    // Guide ID.
    public Guid id = Guid.Empty;
}

/// <summary>
/// Event notify all subscribers of GuideUI that contains get-command.
/// When delegate is called by GuideSystem that will be state of bounded player state.
/// </summary>
public class IsSelectedGuideStarted : EventBase<IsSelectedGuideStarted>
{
    /// <summary>
    /// Receives whether the selected guide has been started in its bound player.
    /// </summary>
    public Action<bool> del;
}
#endregion

#region Camera transfer to neigbor cluster

/// <summary>
/// Event implements command to all subscribers about preparing to camera position transfer into neigbor cluster.
/// Add-on component QueueLoader distributes clusters into two main groups and sent them in the event.
/// </summary>
public class PrepareCameraTransferToCluster : EventBase<PrepareCameraTransferToCluster>
{
    /// <summary>
    /// Neighbor clusters.
    /// </summary>
    public GameObject[] clusters;
}

/// <summary>
/// Event implicate about camera transfer begin to neigbor cluster in the same scene.
/// </summary>
public class BeginCameraTransferToCluster : EventBase<BeginCameraTransferToCluster>
{
}

/// <summary>
/// Event notify all subscribers of MiddlewareEvent + MiddlewareMapping that contains try-command.
/// When delegate is called by subscribers that will be answer that position is prefered or not.
/// If NOT that subscribers can change position of camera to desired position before the delegate was callled.
/// </summary>
public class TryChangeCameraPosition : EventBase<TryChangeCameraPosition>
{
    /// <summary>
    /// The candidate camera position. A subscriber that answers false may first move the camera to
    /// the position it prefers, then call positionAllowed.
    /// </summary>
    public Vector3 positionToCheck;
    /// <summary>
    /// When delegate is called that will be state of preference position.
    /// </summary>
    public Action<bool> positionAllowed;
}

/// <summary>
/// Event notify all subscribers of MiddlewareMapping that contains force-command to update cached
/// values - position and orientation - in camera ModestMap. After invocation of the delegate these
/// values consider as trust.
/// </summary>
public class TryUpdateActiveCameraTransform : EventBase<TryUpdateActiveCameraTransform>
{
    /// <summary>
    /// Receives whether the cached camera position and orientation were refreshed. Per the summary,
    /// GetActiveCameraTrustTransform values count as trusted only after this has been invoked.
    /// </summary>
    public Action<bool> onSuccess;
}

/// <summary>
/// Event notify all subscribers of MiddlewareMapping that contains command-in-fact. When delegate is called that
/// response with the trust values: position and quaternion.
/// </summary>
public class GetActiveCameraTrustTransform : EventBase<GetActiveCameraTrustTransform>
{
    /// <summary>
    /// Position and rotation arrive in a single call, so both come from the same cached state.
    /// </summary>
    public Action<Vector3, Quaternion> callback;
}
#endregion
