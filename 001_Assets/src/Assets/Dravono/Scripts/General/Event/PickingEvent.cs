/*
 * Message types around object picking. PickController raises BeforeSceneObjectPicked so a
 * subscriber can claim a hit before the standard map pick, then SceneObjectPicked for objects on
 * the SceneObjects layer. EnableSceneObjectsPicking and AllowPickingForObject switch picking on or
 * off, globally or for one object. SceneObjectForcedPicked asks for a raycast on demand. Every
 * subscriber receives the same event instance, so a flag one handler writes is seen by later
 * handlers and by the sender once a synchronous send returns.
 */
using UnityEngine;

/// <summary>
/// Event allows to intercept picking before PickController process it with standard map pick.
/// You can intercept and send current GameObject picked and delete it from PickController. 
/// So GameObject will not have picked effect such highlight.
/// <remarks>
/// PickController engine send picking results to classic receiver that intercent the mentioned event.
/// And then intercept the event and implement custom picking algorithms for appropriate part.
/// </remarks>
/// </summary>
public class BeforeSceneObjectPicked : EventBase<BeforeSceneObjectPicked>
{
    /// <summary>
    /// Picked game objec.
    /// </summary>
    public GameObject gameObject;
    /// <summary>
    /// Trigger that will determine whether picking is prevented in this native call.
    /// </summary>
    /// <remarks>
    /// Call <code>PreventPicking()</code> method directly to set <code>pickingPrevented</code> to true.
    /// Method is better than directly using a public field.
    /// </remarks>
    public bool pickingPrevented = false;

    /// <summary>
    /// Defaults to zero, which is a valid screen corner, unlike the (-1, -1) default of the other
    /// picking events. A receiver cannot tell an unset value from a real pick at the corner.
    /// </summary>
    public Vector2 pickingCoordinate = Vector2.zero;

    /// <summary>
    /// Call the method to prevent an default picking action for a SceneObject.
    /// </summary>
    public void PreventPicking()
    {
        // Only ever sets the flag to true, and nothing here resets it. One handler's veto
        // therefore holds for the rest of the dispatch and for the sender.
        pickingPrevented = true;
    }
}

/// <summary>
/// Event treats picking of objects.
/// </summary>
/// <remarks>
/// When is raise you turn on or off picking objects on the scene.
/// </remarks>
public class EnableSceneObjectsPicking : EventBase<EnableSceneObjectsPicking>
{
    /// <summary>
    /// Enable or disable picking objects on the scene.
    /// </summary>
    public bool enable = true;
}

/// <summary>
/// Request whether picking of objects on the scene is enabled.
/// </summary>
public class GetSceneObjectsPickingEnabled : EventBase<GetSceneObjectsPickingEnabled>
{
    /// <summary>
    /// Current picking enabled state.
    /// </summary>
    public bool enabled;
}

/// <summary>
/// Force untiy physics raycasting to find scene object and send it via SceneObjectPicked event
/// if exists.
/// </summary>
public class SceneObjectForcedPicked : EventBase<SceneObjectForcedPicked>
{
    /// <summary>
    /// Null unless the sender assigns an object.
    /// </summary>
    public GameObject gameObject;
    /// <summary>
    /// Vector2.one * -1 gives (-1, -1), which lies outside any screen, so a receiver can tell an
    /// unset coordinate from a real position.
    /// </summary>
    public Vector2 pickScreenCoord = Vector2.one * -1;
}

/// <summary>
/// Implements behaviour of objects that exists in SceneObjects layer (AR Layer) and PickController
/// feedback about these objects selection.
/// </summary>
/// <remarks>
/// This event is sent by native physics raycasting from the main camera to the scene. And
/// waiting for feedback from behaviours that implements SceneObjects layer for chosen GameObject.
/// If no one behaviour that implements this layer notify PickController about his selection, selection
/// trigger will reset.
/// PickController write gameObject and pickScreenCoord dependently if physics raycasting found SceneObject.
/// </remarks>
public class SceneObjectPicked : EventBase<SceneObjectPicked>
{
    /// <summary>
    /// Picked game object.
    /// </summary>
    public GameObject gameObject;

    /// <summary>
    /// Hit point on the screen.
    /// </summary>
    public Vector2 pickScreenCoord = Vector2.one * -1;
}

/// <summary>
/// Pick controller send with massages to allow or disable picking of some object
/// </summary>
public class AllowPickingForObject : EventBase<AllowPickingForObject>
{
    /// <summary>
    /// GameObject that subscribe to a picking event, when the event of the subscribed player is called will be active.
    /// </summary>
    public GameObject gameObject;
    /// <summary>
    /// Maket it false if you want the object ne to be called.
    /// </summary>
    public bool allowPicking = true;
}
