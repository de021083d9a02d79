/*
 * Mirrors this client's view state into a shared room and, in camera share, applies the master's
 * state locally. Each local change to layer states, FOV, visibility distance, camera height,
 * backlight object, highlighted objects, object info, clipping, sheet port or render toggle is
 * written as one numbered custom property on the local player. The matching OnUpdate overrides
 * write incoming values back into the same singletons. Camera pose goes out as seven floats from
 * OnPostCameraPosition, and LateUpdate smooths incoming poses onto the camera. Entering share from
 * off saves local settings in the free fields, and leaving slave mode restores them.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using amazon.lib.Notifier;
using aux;
using JsonFx.Json;
using Notifier.protocol;
using UnityEngine;
using vib;
using vim;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public class NetworkClient : NetworkBaseClient
{
	/// <summary>
	/// Lazily filled by the cameraTransform property; it stays null while no 3D camera exists.
	/// </summary>
	private Transform _cameraTransform;

	/// <summary>
	/// Set only through OnSetCameraControl; LateUpdate moves the camera only while this is true.
	/// </summary>
	private bool cameraRemoteControl;

	/// <summary>
	/// Makes the first LateUpdate after a control change snap to the received pose instead of
	/// easing toward it.
	/// </summary>
	private bool cameraFirstUpdate;

	/// <summary>
	/// Cleared on every control change, so a pose received before the change is never applied.
	/// </summary>
	private bool cameraPosResived;

	/// <summary>
	/// Target position from the last valid pose message; cameraVupdate below is the smoothed value
	/// actually applied.
	/// </summary>
	private Vector3 cameraV;

	private Vector3 cameraVupdate;

	private Quaternion cameraR;

	private Quaternion cameraRupdate;

	/// <summary>
	/// Last posted pose, compared with the live camera to detect movement.
	/// </summary>
	private Vector3 cameraPostPosition = default(Vector3);

	private Quaternion cameraPostRotation = default(Quaternion);

	/// <summary>
	/// Time of the last pose change; posting continues for 2 seconds after it.
	/// </summary>
	private float cameraPostChangedTime;

	/// <summary>
	/// Last seen slave count; a change restarts the 2-second posting window so new slaves receive
	/// the current pose.
	/// </summary>
	private int cametaPostSlaves;

	/// <summary>
	/// Set by OnLoadedProject to make onRoomReadyEstablished skip exactly one call.
	/// </summary>
	private bool ignoteFirstOnRoomReadyEstablished;

	/// <summary>
	/// The free fields hold this client's own view state, captured when camera share starts from
	/// Off and restored when slave mode ends.
	/// </summary>
	private LayersTable.PacketStates freeLayersTablePacketStates;

	private float freeFOV;

	private float freeDist;

	private float freeCameraHeight;

	private bool freeClipping;

	private bool freeIsClippingCube;

	private Plane freeClippingPlane;

	private Vector3 freeClippingPoint;

	private Vector3 freeSheetPortPosition;

	private SceneBuilder2.ClippingBox freeClippingBox = new SceneBuilder2.ClippingBox();

	private SheetPort freeSheetPort = new SheetPort();

	/// <summary>
	/// Each handler is also called once right away, so the properties hold current values before
	/// any change event fires; backlight objects start as an empty list, object info as off and
	/// clipping as none.
	/// </summary>
	public NetworkClient(NetworkControl control)
	{
		Singleton<LayersTable>.Instance.StatesChanged += OnSemanticsTableStatesChanged;
		OnSemanticsTableStatesChanged(Singleton<LayersTable>.Instance.GetToPackedStates());
		Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += OnFovChanged;
		OnFovChanged(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
		Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += OnVisibilityDistanceChanged;
		OnVisibilityDistanceChanged(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
		Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += OnCameraHeightChanged;
		OnCameraHeightChanged(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
		Singleton<ToolTip>.Instance.BacklightObjectChanged += OnBacklightObjectChanged;
		Singleton<ObjectHighlighter>.Instance.HighlightingChanged += HighlightingChanged;
		Singleton<ToolTip>.Instance.ObjectInfoStateChanged += OnShowObjectInfoChanged;
		OnBacklightObjectsChanged(new List<int>());
		OnShowObjectInfoChanged(false);
		SceneBuilder2.ClippingChanging += OnClippingChanged;
		OnClippingChanged(false);
		Singleton<SceneSheet>.Instance.sheetChanged += OnSheetPortChanged;
		Singleton<SceneSheet>.Instance.positionChanged += OnSheetPortPositionChanged;
		SceneBuilder2.OnSceneRenderChanged += OnIsolateChanged;
		base.OnRoomReadyEstablished += onRoomReadyEstablished;
	}

	private Transform cameraTransform
	{
		get
		{
			if (_cameraTransform != null)
			{
				return _cameraTransform;
			}
			// When Camera3d is missing the cache stays null and the lookup is retried on the next
			// access.
			_cameraTransform = ((!(UnityHelpers.Camera3d != null)) ? null : UnityHelpers.Camera3d.gameObject.transform);
			return _cameraTransform;
		}
	}

	/// <summary>
	/// Acts only on a real change, resetting the snap flag and discarding any pose received under
	/// the previous mode.
	/// </summary>
	protected override void OnSetCameraControl(bool bRemoteControl)
	{
		if (cameraRemoteControl != bRemoteControl)
		{
			cameraRemoteControl = bRemoteControl;
			cameraFirstUpdate = true;
			cameraPosResived = false;
		}
	}

	/// <summary>
	/// Only a master tracks the slave count; any change restarts the posting window.
	/// </summary>
	protected override void OnCameraShareSyncStates()
	{
		base.OnCameraShareSyncStates();
		if (base.LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
		{
			return;
		}
		int cameraShare_Slaves = base.LocalUser.CameraShare_Slaves;
		if (cametaPostSlaves != cameraShare_Slaves)
		{
			cameraPostChangedTime = Time.realtimeSinceStartup;
			cametaPostSlaves = cameraShare_Slaves;
		}
	}

	/// <summary>
	/// Posts while the camera moves and for 2 seconds after it stops, then goes quiet until the
	/// next change. Movement means more than 0.1 units of position or 0.001 degrees of Euler angle;
	/// orthographic or missing cameras never post.
	/// </summary>
	protected override void OnPostCameraPosition()
	{
		if (cameraTransform == null)
		{
			return;
		}
		if (UnityHelpers.Camera3d == null || UnityHelpers.Camera3d.orthographic)
		{
			return;
		}
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		if (Vector3.Distance(cameraPostPosition, cameraTransform.position) > 0.1f || Vector3.Distance(cameraPostRotation.eulerAngles, cameraTransform.rotation.eulerAngles) > 0.001f)
		{
			cameraPostChangedTime = realtimeSinceStartup;
		}
		else if (realtimeSinceStartup - cameraPostChangedTime > 2f)
		{
			return;
		}
		cameraPostPosition = cameraTransform.position;
		cameraPostRotation = cameraTransform.rotation;
		// Order is position x, y, z then quaternion x, y, z, w, which OnGetCameraPosition reads
		// back in the same order.
		float[] buf = new float[7]
		{
			cameraTransform.position.x,
			cameraTransform.position.y,
			cameraTransform.position.z,
			cameraTransform.rotation.x,
			cameraTransform.rotation.y,
			cameraTransform.rotation.z,
			cameraTransform.rotation.w
		};
		PostCameraPosition(buf);
	}

	/// <summary>
	/// Payloads that are null or not exactly seven floats are dropped; a valid one only stores the
	/// target, and LateUpdate applies it.
	/// </summary>
	protected override void OnGetCameraPosition(float[] raw)
	{
		if (!(cameraTransform == null) && raw != null && raw.Length == 7)
		{
			cameraV = new Vector3(raw[0], raw[1], raw[2]);
			cameraR = new Quaternion(raw[3], raw[4], raw[5], raw[6]);
			cameraPosResived = true;
		}
	}

	/// <summary>
	/// Eases the applied pose toward the target by deltaTime times 7 per frame; at 60 fps that is
	/// about 0.117, so roughly 12% of the remaining gap closes each frame.
	/// </summary>
	public override void LateUpdate()
	{
		if (cameraTransform != null && cameraRemoteControl && cameraPosResived)
		{
			if (cameraFirstUpdate)
			{
				cameraFirstUpdate = false;
				cameraVupdate = cameraV;
				cameraRupdate = cameraR;
			}
			else
			{
				cameraVupdate = Vector3.Lerp(cameraVupdate, cameraV, Time.deltaTime * 7f);
				cameraRupdate = Quaternion.Slerp(cameraRupdate, cameraR, Time.deltaTime * 7f);
			}
			// The camera is set from a position plus forward and up vectors derived from the
			// smoothed rotation.
			Vector3 b = cameraRupdate * Vector3.up;
			Vector3 b2 = cameraRupdate * Vector3.forward;
			UnityHelpers.SetCameraTransformation(cameraVupdate, b2, b);
		}
	}

	/// <summary>
	/// On joining a lobby only the layer states and FOV are published again; the layer states are
	/// skipped when no NetworkControl instance exists.
	/// </summary>
	public override void OnStateChanged(ClientState from, ClientState to)
	{
		base.OnStateChanged(from, to);
		if (to == ClientState.JoinedLobby)
		{
			if (Singleton<NetworkControl>.Instance != null)
			{
				LayersTable.PacketStates toPackedStates = Singleton<LayersTable>.Instance.GetToPackedStates();
				OnSemanticsTableStatesChanged(toPackedStates);
			}
			OnFovChanged(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
		}
	}

	private void OnSemanticsTableStatesChanged(LayersTable.PacketStates packetStates)
	{
		// Packed layer states travel as raw bytes under key 11, read back by
		// OnUpdateSemanticsTable and on becoming a slave.
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(11, new Obj(packetStates.bytes));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	private void OnIsolateChanged(bool render)
	{
		// Key 25 stores the inverse of the render flag; OnUpdateIsolate and the slave setup invert
		// it again.
		bool value = !render;
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(25, new Obj(value));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	private void OnFovChanged(float fov)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(14, new Obj(fov));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	private void OnVisibilityDistanceChanged(float dist)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(15, new Obj(dist));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	private void OnCameraHeightChanged(float height)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(16, new Obj(height));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	/// <summary>
	/// The argument is ignored; the index is read from ToolTip instead.
	/// </summary>
	private void OnBacklightObjectChanged(SceneBuilder2.Obj obj)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(17, new Obj(Singleton<ToolTip>.Instance.BacklightObjectIndex));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	/// <summary>
	/// The list holds index and color pairs as built by HighlightingChanged and is sent serialized
	/// under key 24.
	/// </summary>
	private void OnBacklightObjectsChanged(List<int> listInts)
	{
		ObjInts objInts = new ObjInts
		{
			val = listInts
		};
		byte[] bytes = ObjInts.SerializeToBytes(objInts);
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		dictionary.Add(24, new Obj(bytes));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	private void OnShowObjectInfoChanged(bool state)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		// Sent as 1 or 0; receivers treat only 1 as visible.
		dictionary.Add(18, new Obj(state ? 1 : 0));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	/// <summary>
	/// Payload under key 19 is empty for no clipping, 15 floats for a cube or 7 floats for a
	/// section plane, matching the cases in UpdateClipping. Clipping that is neither cube nor
	/// section also sends an empty list.
	/// </summary>
	private void OnClippingChanged(bool clipping)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		List<float> list = new List<float>();
		if (clipping && SceneBuilder2.Instance != null)
		{
			if (SceneBuilder2.Instance.IsClippingCube)
			{
				list.AddRange(GetDataFromCube(SceneBuilder2.Instance.clippingBox));
			}
			else if (SceneBuilder2.Instance.IsSectionClipping)
			{
				Plane clippingPlane = SceneBuilder2.Instance.ClippingPlane;
				Vector3 cutGizmoPosition = Singleton<SectionCut>.Instance.GetCutGizmoPosition();
				list.AddRange(GetDataFromPlane(clippingPlane, cutGizmoPosition));
			}
		}
		ObjFloats objFloats = new ObjFloats
		{
			val = list
		};
		byte[] array = ObjFloats.SerializeToBytes(objFloats);
		// Skips the send when the serialized bytes equal those already stored under key 19, so
		// repeated clipping events with unchanged values cause no property update.
		Dictionary<int, Obj> customProperties = base.LocalEvvirelPlayer.CustomProperties;
		if (customProperties.ContainsKey(19))
		{
			byte[] asBytes = customProperties[19].asBytes;
			if (asBytes != null && asBytes.Length == array.Length)
			{
				bool flag = true;
				for (int i = 0; i < array.Length; i++)
				{
					if (asBytes[i] != array[i])
					{
						flag = false;
						break;
					}
				}
				if (flag)
				{
					return;
				}
			}
		}
		dictionary.Add(19, new Obj(array));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	/// <summary>
	/// Five floats per plane pair: normal x, y, z, then d1 and d2. UpdateClipping acts only on
	/// exactly three pairs, 15 floats; any other non-zero count is not applied.
	/// </summary>
	private List<float> GetDataFromCube(SceneBuilder2.ClippingBox box)
	{
		List<float> list = new List<float>();
		for (int i = 0; i < box.planes.Length; i++)
		{
			SceneBuilder2.TwoPlanes twoPlanes = box.planes[i];
			list.Add(twoPlanes.n.x);
			list.Add(twoPlanes.n.y);
			list.Add(twoPlanes.n.z);
			list.Add(twoPlanes.d1);
			list.Add(twoPlanes.d2);
		}
		return list;
	}

	/// <summary>
	/// Seven floats: plane normal, plane distance, then the cut gizmo position.
	/// </summary>
	private List<float> GetDataFromPlane(Plane plane, Vector3 pos)
	{
		List<float> list = new List<float>();
		list.Add(plane.normal.x);
		list.Add(plane.normal.y);
		list.Add(plane.normal.z);
		list.Add(plane.distance);
		list.Add(pos.x);
		list.Add(pos.y);
		list.Add(pos.z);
		return list;
	}

	private void OnSheetPortChanged(string sheetId, string portId, Vector3 position)
	{
		// The position is published under key 23 before the ids under key 22; OnUpdateSheetPort
		// reads the master's key 23 when it handles key 22.
		OnSheetPortPositionChanged(position);
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		SheetPort sheetPort = new SheetPort
		{
			SheetId = sheetId,
			PortId = portId
		};
		byte[] bytes = SheetPort.SerializeToBytes(sheetPort);
		dictionary.Add(22, new Obj(bytes));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	/// <summary>
	/// Same byte-for-byte skip as OnClippingChanged, applied to the three position floats under key
	/// 23.
	/// </summary>
	private void OnSheetPortPositionChanged(Vector3 position)
	{
		Dictionary<int, Obj> dictionary = new Dictionary<int, Obj>(1);
		List<float> list = new List<float>();
		list.Add(position.x);
		list.Add(position.y);
		list.Add(position.z);
		ObjFloats objFloats = new ObjFloats
		{
			val = list
		};
		byte[] array = ObjFloats.SerializeToBytes(objFloats);
		Dictionary<int, Obj> customProperties = base.LocalEvvirelPlayer.CustomProperties;
		if (customProperties.ContainsKey(23))
		{
			byte[] asBytes = customProperties[23].asBytes;
			if (asBytes != null && asBytes.Length == array.Length)
			{
				bool flag = true;
				for (int i = 0; i < array.Length; i++)
				{
					if (asBytes[i] != array[i])
					{
						flag = false;
						break;
					}
				}
				if (flag)
				{
					return;
				}
			}
		}
		dictionary.Add(23, new Obj(array));
		Dictionary<int, Obj> properties = dictionary;
		base.LocalEvvirelPlayer.SetCustomProperties(properties);
	}

	public override void OnUpdateSemanticsTable(byte[] bytes)
	{
		LayersTable.PacketStates packetStates = new LayersTable.PacketStates(bytes);
		Singleton<LayersTable>.Instance.SetFromPackedStates(packetStates, bRaiseEvent: true);
	}

	public override void OnUpdateIsolate(bool isolate)
	{
		// Inverted because isolate true means rendering is off.
		SceneBuilder2.doRender = !isolate;
	}

	public override void OnUpdateFOV(float fov)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.FOV = fov;
	}

	public override void OnUpdateVisibilityDistance(float dist)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = dist;
	}

	public override void OnUpdateCameraHeight(float height)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = height;
	}

	public override void OnUpdateBacklightObject(int indx)
	{
		Singleton<ToolTip>.Instance.BacklightObjectIndex = indx;
	}

	/// <summary>
	/// A malformed payload is swallowed and leaves the current highlighting unchanged.
	/// </summary>
	public override void OnUpdateBacklightObjects(byte[] buf)
	{
		try
		{
			List<int> listInts = ObjInts.Deserialize(buf).val;
			UpdateHighlightedObjects(listInts);
		}
		catch
		{
		}
	}

	public override void OnUpdateShowObjectInfo(int state)
	{
		// Uses the silent setter, unlike the slave setup, which sets IsActive directly.
		Singleton<ToolTip>.Instance.SetVisibleSilently(state == 1);
	}

	/// <summary>
	/// Ignored when no SceneBuilder2 exists; clipping is applied silently, followed by a
	/// render-disable screenshot request. Bad payloads are swallowed.
	/// </summary>
	public override void OnUpdateClipping(byte[] buf)
	{
		if (!(SceneBuilder2.Instance == null))
		{
			try
			{
				List<float> listF = ObjFloats.Deserialize(buf).val;
				UpdateClipping(listF, silent: true);
				SceneBuilder2.Instance.renderDisableScreenshotRequest();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Null or empty lists disable clipping; 7 floats set a plane and move the cut gizmo; 15 floats
	/// are read as three groups of normal, d and a at offsets 0, 5 and 10 for the section cube. Any
	/// other count changes nothing.
	/// </summary>
	private void UpdateClipping(List<float> listF, bool silent)
	{
		if (listF != null && listF.Count > 0)
		{
			if (listF.Count == 7)
			{
				SceneBuilder2.Instance.SetClippingPlane(new Vector3(listF[0], listF[1], listF[2]), listF[3], silent);
				Singleton<SectionCut>.Instance.ChangeCutGizmoPosition(new Vector3(listF[4], listF[5], listF[6]));
			}
			else if (listF.Count == 15)
			{
				int num = 0;
				Vector3 n = new Vector3(listF[num], listF[num + 1], listF[num + 2]);
				float d = listF[num + 3];
				float a = listF[num + 4];
				num += 5;
				Vector3 n2 = new Vector3(listF[num], listF[num + 1], listF[num + 2]);
				float d2 = listF[num + 3];
				float a2 = listF[num + 4];
				num += 5;
				Vector3 n3 = new Vector3(listF[num], listF[num + 1], listF[num + 2]);
				float d3 = listF[num + 3];
				float a3 = listF[num + 4];
				Singleton<SectionCube>.Instance.SetSectionCube(n, d, a, n2, d2, a2, n3, d3, a3, silent);
			}
		}
		else
		{
			SceneBuilder2.Instance.DisableClipping(silent);
		}
	}

	/// <summary>
	/// The position comes from the master's key 23 and stays the zero vector when the master or the
	/// key is absent. Any exception, including a position list shorter than three floats, aborts
	/// the update silently.
	/// </summary>
	public override void OnUpdateSheetPort(byte[] buf)
	{
		try
		{
			SheetPort sheetPort = SheetPort.Deserialize(buf);
			string sheetId = sheetPort.SheetId;
			string portId = sheetPort.PortId;
			Vector3 position = new Vector3();
			EvvirelPlayer player = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
			if (player != null && player.CustomProperties.ContainsKey(23))
			{
				byte[] asBytes = player.CustomProperties[23].asBytes;
				List<float> val = ObjFloats.Deserialize(asBytes).val;
				position = new Vector3(val[0], val[1], val[2]);
			}
			Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(sheetId, portId, position);
		}
		catch
		{
		}
	}

	/// <summary>
	/// A list shorter than three floats throws, and the update is silently skipped.
	/// </summary>
	public override void OnUpdateSheetPortPosition(byte[] buf)
	{
		try
		{
			List<float> list = ObjFloats.Deserialize(buf).val;
			Vector3 pos = new Vector3(list[0], list[1], list[2]);
			Singleton<SceneSheet>.Instance.PositionSheet(pos);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Requests a background project update unless the project opener is busy.
	/// </summary>
	protected override void OnProject_Operation(ProjectOperation op)
	{
		if (!Singleton<ProjectOpener>.Instance.Buzy)
		{
			Singleton<RevisionControl>.Instance.Request_BackgroudUpdateProject();
		}
	}

	/// <summary>
	/// Only remote projects change the flag: it is set when Web.LastConnected is true and cleared
	/// otherwise; local or null projects leave it unchanged.
	/// </summary>
	public void OnLoadedProject(Project project)
	{
		if (project != null && !project.IsLocal)
		{
			if (Web.LastConnected)
			{
				ignoteFirstOnRoomReadyEstablished = true;
			}
			else
			{
				ignoteFirstOnRoomReadyEstablished = false;
			}
		}
	}

	/// <summary>
	/// Skips one room-ready event after a connected remote load; otherwise the busy check and
	/// update request are queued through MainThreadActions rather than run on the event's caller.
	/// </summary>
	private void onRoomReadyEstablished()
	{
		if (ignoteFirstOnRoomReadyEstablished)
		{
			ignoteFirstOnRoomReadyEstablished = false;
		}
		else
		{
			MainThreadActions.Add(delegate
			{
				if (!Singleton<ProjectOpener>.Instance.Buzy)
				{
					Singleton<RevisionControl>.Instance.Request_BackgroudUpdateProject();
				}
			});
		}
	}

	/// <summary>
	/// Master and Slave share one path. Only a transition from Off captures the free state, so
	/// switching directly between master and slave changes nothing beyond the master timer. For
	/// each piece, the local value is saved first and only then overwritten with the master's
	/// property when present.
	/// </summary>
	protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
	{
		base.OnCameraShare_LocalUser_State(state);
		switch (state)
		{
		case NetworkUser.CameraShareState.Master:
		case NetworkUser.CameraShareState.Slave:
		{
			if (state == NetworkUser.CameraShareState.Master)
			{
				// A new master restarts the posting window so its pose is sent even if the camera
				// is still.
				cameraPostChangedTime = Time.realtimeSinceStartup;
			}
			if (base.LocalUser.CameraShare_StatePrev != NetworkUser.CameraShareState.Off)
			{
				break;
			}
			if (Singleton<NetworkControl>.Instance != null)
			{
				freeLayersTablePacketStates = Singleton<LayersTable>.Instance.GetToPackedStates();
				if (state == NetworkUser.CameraShareState.Slave)
				{
					// The master is looked up by MasterCameraActorID each time; a missing player
					// or key leaves the local value as is.
					EvvirelPlayer player6 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
					if (player6 != null && player6.CustomProperties.ContainsKey(11))
					{
						byte[] asBytes11 = player6.CustomProperties[11].asBytes;
						LayersTable.PacketStates states = new LayersTable.PacketStates(asBytes11);
						Singleton<LayersTable>.Instance.SetFromPackedStates(states, bRaiseEvent: true);
					}
				}
			}
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player7 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player7 != null && player7.CustomProperties.ContainsKey(25))
				{
					bool val3 = player7.CustomProperties[25].asBool.val;
					SceneBuilder2.doRender = !val3;
				}
			}
			freeFOV = Singleton<SettingsService>.Instance.CurrentSettings.FOV;
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player2 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player2 != null && player2.CustomProperties.ContainsKey(14))
				{
					float val = player2.CustomProperties[14].asFloat.val;
					Singleton<SettingsService>.Instance.CurrentSettings.FOV = val;
				}
			}
			freeDist = Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance;
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player3 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player3 != null && player3.CustomProperties.ContainsKey(15))
				{
					float val2 = player3.CustomProperties[15].asFloat.val;
					Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = val2;
				}
			}
			freeCameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player4 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player4 != null && player4.CustomProperties.ContainsKey(16))
				{
					float val4 = player4.CustomProperties[16].asFloat.val;
					Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = val4;
				}
			}
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player5 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player5 != null)
				{
					if (player5.CustomProperties.ContainsKey(17))
					{
						int val5 = player5.CustomProperties[17].asInt.val;
						Singleton<ToolTip>.Instance.BacklightObjectIndex = val5;
					}
					if (player5.CustomProperties.ContainsKey(24))
					{
						byte[] asBytes = player5.CustomProperties[24].asBytes;
						try
						{
							List<int> listInts = ObjInts.Deserialize(asBytes).val;
							UpdateHighlightedObjects(listInts);
						}
						catch
						{
						}
					}
				}
			}
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player8 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player8 != null && player8.CustomProperties.ContainsKey(18))
				{
					int val6 = player8.CustomProperties[18].asInt.val;
					Singleton<ToolTip>.Instance.IsActive = val6 == 1;
				}
			}
			if (SceneBuilder2.Instance != null)
			{
				// Saved clipping counts only when section clipping is on; freeIsClippingCube is
				// saved either way.
				freeClipping = (SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping);
				freeIsClippingCube = SceneBuilder2.Instance.IsClippingCube;
				if (freeClipping)
				{
					if (freeIsClippingCube)
					{
						freeClippingBox = SceneBuilder2.Instance.clippingBox.Clone();
					}
					else
					{
						freeClippingPlane = SceneBuilder2.Instance.ClippingPlane;
						freeClippingPoint = Singleton<SectionCut>.Instance.GetCutGizmoPosition();
					}
				}
				if (state == NetworkUser.CameraShareState.Slave)
				{
					EvvirelPlayer player9 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
					if (player9 != null && player9.CustomProperties.ContainsKey(19))
					{
						byte[] asBytes2 = player9.CustomProperties[19].asBytes;
						try
						{
							List<float> listF = ObjFloats.Deserialize(asBytes2).val;
							// Not silent here, unlike OnUpdateClipping.
							UpdateClipping(listF, silent: false);
						}
						catch
						{
						}
					}
				}
			}
			// A null SheetId marks that no sheet was active, and restoring passes that null back
			// to SetSheetFromCameraShare.
			if (Singleton<SceneSheet>.Instance.IsActive())
			{
				freeSheetPort.SheetId = Singleton<SceneSheet>.Instance.sheet.guid;
				freeSheetPort.PortId = Singleton<SceneSheet>.Instance.sheetPort.Id;
				freeSheetPortPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position;
			}
			else
			{
				freeSheetPort.SheetId = null;
			}
			if (state == NetworkUser.CameraShareState.Slave)
			{
				EvvirelPlayer player10 = base.CurrentEvvirelRoom.GetPlayer(base.LocalEvvirelPlayer.MasterCameraActorID);
				if (player10 != null && player10.CustomProperties.ContainsKey(22))
				{
					byte[] asBytes3 = player10.CustomProperties[22].asBytes;
					OnUpdateSheetPort(asBytes3);
				}
			}
			break;
		}
		// Only leaving Slave restores; a master that stops sharing keeps its own state.
		case NetworkUser.CameraShareState.Off:
			if (base.LocalUser.CameraShare_StatePrev != NetworkUser.CameraShareState.Slave)
			{
				break;
			}
			if (Singleton<NetworkControl>.Instance != null)
			{
				Singleton<LayersTable>.Instance.SetFromPackedStates(freeLayersTablePacketStates, bRaiseEvent: true);
			}
			SceneBuilder2.doRender = true;
			Singleton<SettingsService>.Instance.CurrentSettings.FOV = freeFOV;
			Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = freeDist;
			Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = freeCameraHeight;
			// Backlight index -1, an empty highlight list and an inactive tooltip clear whatever
			// the master had shown.
			Singleton<ToolTip>.Instance.BacklightObjectIndex = -1;
			UpdateHighlightedObjects(new List<int>());
			Singleton<ToolTip>.Instance.IsActive = false;
			if (SceneBuilder2.Instance != null)
			{
				// The saved clipping is rebuilt into the same float layout UpdateClipping reads;
				// an empty list turns clipping off.
				List<float> list = new List<float>();
				if (freeClipping)
				{
					if (freeIsClippingCube)
					{
						list.AddRange(GetDataFromCube(freeClippingBox));
					}
					else
					{
						list.AddRange(GetDataFromPlane(freeClippingPlane, freeClippingPoint));
					}
				}
				UpdateClipping(list, silent: false);
			}
			Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(freeSheetPort.SheetId, freeSheetPort.PortId, freeSheetPortPosition);
			break;
		}
	}

	/// <summary>
	/// Reads pairs of object index and packed color; an empty, null or odd-length list clears all
	/// highlighting. Indices with no collider are skipped together with their color, so the two
	/// lists passed on stay aligned.
	/// </summary>
	private void UpdateHighlightedObjects(List<int> highlightedObjsWithColors)
	{
		if (highlightedObjsWithColors == null || highlightedObjsWithColors.Count == 0)
		{
			Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
			return;
		}
		if (highlightedObjsWithColors.Count % 2 != 0)
		{
			Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
			return;
		}
		List<SceneBuilder2.ObjectColliderMem> list = new List<SceneBuilder2.ObjectColliderMem>();
		List<Color> list2 = new List<Color>();
		for (int i = 0; i < highlightedObjsWithColors.Count; i += 2)
		{
			int value = highlightedObjsWithColors[i];
			int bigint = highlightedObjsWithColors[i + 1];
			SceneBuilder2.ObjectColliderMem objectColliderMem = null;
			if (SceneBuilder2.Instance != null)
			{
				objectColliderMem = SceneBuilder2.Instance.GetObjectColliderMemByIndex(value);
			}
			if (objectColliderMem != null)
			{
				list.Add(objectColliderMem);
				list2.Add(DeserializeColor(bigint));
			}
		}
		Singleton<ObjectHighlighter>.Instance.HighLightObjects(list, list2);
	}

	/// <summary>
	/// Publishes the current highlights as index and color pairs; nothing is published while
	/// SceneBuilder2 is missing.
	/// </summary>
	private void HighlightingChanged()
	{
		List<int> list = new List<int>();
		Dictionary<SceneBuilder2.ObjectColliderMem, Color> currentHightedObjects = Singleton<ObjectHighlighter>.Instance.GetCurrentHightedObjects();
		if (!(SceneBuilder2.Instance == null))
		{
			foreach (KeyValuePair<SceneBuilder2.ObjectColliderMem, Color> item in currentHightedObjects)
			{
				int objectIndex = SceneBuilder2.Instance.GetObjectIndex(item.Key);
				list.Add(objectIndex);
				int item2 = SerializeColor(item.Value);
				list.Add(item2);
			}
			OnBacklightObjectsChanged(list);
		}
	}

	/// <summary>
	/// Packs channels scaled to 0 to 255 as 65536*r + 256*g + b; alpha is dropped. Example: (1,
	/// 0.5, 0) gives 255, 128 and 0, since Convert.ToInt32 rounds 127.5 to even, so 16711680 +
	/// 32768 = 16744448.
	/// </summary>
	private int SerializeColor(Color color)
	{
		int num = Convert.ToInt32(255f * color.r);
		int num2 = Convert.ToInt32(255f * color.g);
		int num3 = Convert.ToInt32(255f * color.b);
		return 65536 * num + 256 * num2 + num3;
	}

	/// <summary>
	/// Inverse of SerializeColor using the low 24 bits; 16744448 gives (1, 0.502, 0). Alpha comes
	/// from the three-argument Color constructor.
	/// </summary>
	private Color DeserializeColor(int bigint)
	{
		int num = (bigint >> 16) & 0xFF;
		int num2 = (bigint >> 8) & 0xFF;
		int num3 = bigint & 0xFF;
		return new Color((float)num / 255f, (float)num2 / 255f, (float)num3 / 255f);
	}
}
