/*
 * Keeps a table of visibility, opacity and passive flags for scene object categories, and copies
 * every change onto each layer's view element and onto `SceneBuilder2`. The layer list is rebuilt
 * on each scene load, either from the builder's semantic types or from a fixed category list. The
 * layer states can be read or applied as a `VisGroup` tree (a root plus one STATE child per layer,
 * matched by title) or as a packed bit array. Raised changes send `StatesChanged` with a fresh
 * packed snapshot, which also marks the cached `VisGroup` stale. Opacity can be saved once and
 * restored later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;


public partial class LayersTable : MonoBehaviour {

    private VisGroup _visibilityGroup;

  /// <summary>
  /// Bit-packed layer states: the first half of `bytes` holds visibility bits and the second half
  /// holds opaque bits, one bit per layer.
  /// </summary>
  public struct PacketStates {
    public byte[] bytes;
    public PacketStates(int countStates) {
      // Bytes per half: 5 layers gives 5/8+1 = 1 (2 bytes in all); 16 layers gives 16/8+1 = 3 (6
      // bytes), so an exact multiple of 8 gets one spare byte per half.
      int num = countStates / 8 + 1;
      this.bytes = new byte[2 * num];
    }
    public PacketStates(byte[] bytes) {
      this.bytes = bytes;
    }
  }

  /// <summary>
  /// Each setter stores the value, pushes it to `View` when one is attached, then fires `changed`,
  /// even when the value is unchanged.
  /// </summary>
  public class LayerState {
    private bool visible = true;
    private bool opaque = true;
    private bool passive = true;

    public string Title {
      get;
      private set;
    }
    public int Id {
      get;
      private set;
    }
    public event Action changed;

    public bool Visible {
      get {
        return visible;
      }
      set {
        visible = value;
        if (View != null) {
          View.Visible = value;
        }
        if (changed != null) {
          changed();
        }
      }
    }

    public bool Opaque {
      get {
        return opaque;
      }
      set {
        opaque = value;
        if (View != null) {
          View.Opaque = value;
        }
        if (changed != null) {
          changed();
        }
      }
    }

    public bool Passive {
      get {
        return passive;
      }
      set {
        passive = value;
        if (View != null) {
          View.Passive = value;
        }
        if (changed != null) {
          changed();
        }
      }
    }

    public layers.LayerElement View {
      get;
      set;
    }

    public LayerState(int id, string title) {
      Id = id;
      Title = title;
    }
  }
  
  /// <summary>
  /// Each entry's index equals its `Id`, because `UpdateLayersList2` builds them in order;
  /// `name2id` results and stored ids are later used as list indexes.
  /// </summary>
  public IList<LayerState> layersStates = new List<LayerState>();

  /// <summary>
  /// Fallback titles, used when the builder has no semantic types; position in this array becomes
  /// the layer id.
  /// </summary>
  private static string[] _layerslist = new string[] { "TOPOGRAPHY", "WALLS", "FLOORS", "CEILINGS", 
        "ROOFS", "PADS", "STAIRS", "COLUMNS", "RAILINGS", "DOORS", "WINDOWS", "FURNITURE", 
        "PLANTING", "ENTOURAGE", "ACCESSORIES", "ANOTHER"}; 

  /// <summary>
  /// Marks the cached `VisibilityGroup` as stale; it is set by the rebuild and by every raised
  /// `StatesChanged`.
  /// </summary>
  private bool statesAreDirty = true;
  public event Action<PacketStates> StatesChanged;
  /// <summary>
  /// Opaque flags keyed by layer id, filled by `StoreTransparency` and emptied by
  /// `ResetTransparency` or `RestoreTransparency`.
  /// </summary>
  private IDictionary<int, bool> transparencyStorage = new Dictionary<int, bool>();

  /// <summary>
  /// `SceneLoader.Instance` must exist when this runs. Each scene load rebuilds the layers and
  /// clears the rooms-id cache so it is found again. The self-subscription to `StatesChanged` makes
  /// every raised change invalidate the cached group; changes made with `bRaiseEvent` false do not.
  /// </summary>
  void Awake() {
    SceneLoader.Instance.SceneLoaded += s => {
      UpdateLayersList();
      roomsLayerID = int.MinValue;
    };
    StatesChanged += (packet) => {
      statesAreDirty = true;
    };
  }

  private void UpdateLayersList() {
    if(SceneBuilder2.Instance != null) {
      UpdateLayersList2();
    } 
  }

  /// <summary>
  /// A missing or non-root group resets everything to visible and opaque. Otherwise the root flags
  /// are applied to all non-passive layers first, then each STATE child overrides its own layer by
  /// title; unknown titles are logged and skipped.
  /// </summary>
  public void SetSceneVisibility(vim.VisGroup root) {
    if(root == null || root.type != VisGroup.GroupType.ROOT) {
      SetVisibility(true);
      SetOpaque(true);
      return;
    }
    // INVISIBLE hides; TRANSPARENT leaves the layers visible but not opaque; any other flag counts
    // as visible and opaque.
    bool enable = root.flags != VisGroup.Flags.INVISIBLE;
    SetVisibility(enable);

    enable = root.flags != VisGroup.Flags.TRANSPARENT;
    SetOpaque(enable);

    foreach(VisGroup g in root.childs) {
      if(g.type != VisGroup.GroupType.STATE) continue;
      int id = name2id(g.name);
      if(id == -1) {
        Debug.LogWarning("can't find category: " + g.name);
        continue;
      }

      enable = g.flags != VisGroup.Flags.INVISIBLE;
      SetVisibility(id, enable);
      enable = g.flags != VisGroup.Flags.TRANSPARENT;
      SetOpaque(id, enable);
    }
  }

  /// <summary>
  /// Regenerated lazily, only when missing or marked dirty; may return null when there are no
  /// layers.
  /// </summary>
  public VisGroup VisibilityGroup {
    get {
      if(_visibilityGroup == null || statesAreDirty) {
        _visibilityGroup = GenerateVisibilityGroup();
        statesAreDirty = false;
      }
      return _visibilityGroup;
    }
  }

  /// <summary>
  /// Produces one STATE child per layer, in list order. Hidden wins over transparent: `Visible`
  /// false gives INVISIBLE whatever `Opaque` is, and `Visible` true with `Opaque` false gives
  /// TRANSPARENT. `Passive` is not encoded.
  /// </summary>
  VisGroup GenerateVisibilityGroup() {

    if (layersStates == null || layersStates.Count == 0) {
      return null;
    }

    VisGroup cg;
    VisGroup root = new VisGroup() {
      name = "Root",
      type = VisGroup.GroupType.ROOT,
      flags = VisGroup.Flags.VISIBLE_OPAQUE,
      childs = new List<VisGroup>(layersStates.Count)
    };

    VisGroup.Flags f;
    foreach(var ls in layersStates) {
      f = !ls.Visible ? VisGroup.Flags.INVISIBLE : 
        (!ls.Opaque ? VisGroup.Flags.TRANSPARENT : VisGroup.Flags.VISIBLE_OPAQUE);
      cg = new VisGroup() {
        name = ls.Title,
        type = VisGroup.GroupType.STATE,
        flags = f
      };
      root.childs.Add(cg);
    }
    return root;
  }

  /// <summary>
  /// Mutates and returns the given root. Missing layer children are added and inherit the root's
  /// flags. Children are sorted by layer id; unknown titles get -1 and sort first. The root is then
  /// reset to VISIBLE_OPAQUE, because its flag now lives in the children it created.
  /// </summary>
  public VisGroup Normalize(VisGroup item) {
    if(item == null) {
      item = new VisGroup() { type = VisGroup.GroupType.ROOT, flags = VisGroup.Flags.VISIBLE_OPAQUE };
    }
    if(item.type != VisGroup.GroupType.ROOT) {
      return item;
    }
    item.name = "Root";
    if(item.childs == null) {
      item.childs = new List<VisGroup>(layersStates.Count);
    }
    foreach(LayerState state in layersStates) {
      VisGroup g = item.childs.Find(grp => grp.name == state.Title);
      if(g == null) {
        g = new VisGroup() {
          name = state.Title,
          type = VisGroup.GroupType.STATE,
          flags = item.flags
        };
        item.childs.Add(g);
      }
    }
    Comparison<VisGroup> comparer = (x, y) => {
      int id_x = name2id(x.name);
      int id_y = name2id(y.name);
      if(id_x < id_y) return -1;
      if(id_x > id_y) return 1;
      return 0;
    };
    item.childs.Sort(comparer);
    item.flags = VisGroup.Flags.VISIBLE_OPAQUE;
    return item;
  }

  /// <summary>
  /// Linear search by title; returns the first match's `Id`, or -1 when no layer has that title.
  /// </summary>
  int name2id(string name) {
    foreach(LayerState state in layersStates) {
      if(state.Title == name) {
        return state.Id;
      }
    }
    return -1;
  }

  /// <summary>
  /// Passive layers are skipped locally, but the builder call with index -1 covers all layers.
  /// </summary>
  public void SetVisibility(bool visibility, bool bRaiseEvent = true) {
    foreach (var cur in layersStates) {
      if (cur.Passive) continue;
      cur.Visible = visibility;
    }
    if(SceneBuilder2.Instance != null) {
      SetVisibility2(visibility);
    }
    if (bRaiseEvent && StatesChanged != null) {
      StatesChanged(GetToPackedStates());
    }
  }

  /// <summary>
  /// Out-of-range indexes and passive layers report not visible.
  /// </summary>
  public bool IsVisibile(int indx) {
    if (indx < 0 || indx >= layersStates.Count) return false;
    return !layersStates[indx].Passive && layersStates[indx].Visible;
  }

  /// <summary>
  /// Unlike the bulk overload, this one does not check `Passive`.
  /// </summary>
  public void SetVisibility(int indx, bool visibility, bool bRaiseEvent = true) {

    if (indx < 0 || indx >= layersStates.Count) return;

    layersStates[indx].Visible = visibility;
    if (SceneBuilder2.Instance != null) {
      SetVisibility2(indx, visibility);
    }
    if (bRaiseEvent && StatesChanged != null) {
      StatesChanged(GetToPackedStates());
    }
  }

  /// <summary>
  /// Takes a snapshot only when none exists; further calls do nothing until `ResetTransparency` or
  /// `RestoreTransparency` clears it.
  /// </summary>
  public void StoreTransparency() {
    if (transparencyStorage.Count > 0) return;
    foreach (var cur in layersStates) {
      transparencyStorage.Add(cur.Id, cur.Opaque);
    }
  }

  public void ResetTransparency() {
    transparencyStorage.Clear();
  }

  /// <summary>
  /// Applies the saved flags without events per layer, sends a single `StatesChanged` if anything
  /// was saved, then drops the snapshot.
  /// </summary>
  public void RestoreTransparency() {
    bool bChanged = false;
    foreach (var cur in layersStates) {
      if (transparencyStorage.ContainsKey(cur.Id)) {
        bChanged = true;
        SetOpaque(cur.Id, transparencyStorage[cur.Id], false);
      }
    }
    if (bChanged && StatesChanged != null) {
      StatesChanged(GetToPackedStates());
    }
    ResetTransparency();
  }

  public void SetOpaque(bool opaque, bool bRaiseEvent = true) {
    foreach (var cur in layersStates) {
      if (cur.Passive) continue;
      cur.Opaque = opaque;
    }
    if (SceneBuilder2.Instance != null) {
      SetTransparency2(opaque);
    }
    if (bRaiseEvent && StatesChanged != null) {
      StatesChanged(GetToPackedStates());
    }
  }

  /// <summary>
  /// Out-of-range indexes report transparent; passive layers report not transparent.
  /// </summary>
  public bool IsTransparent(int indx) {
    if (indx < 0 || indx >= layersStates.Count) return true;
    return !layersStates[indx].Passive && !layersStates[indx].Opaque;
  }

  public void SetOpaque(int indx, bool visibility, bool bRaiseEvent = true) {

    if (indx < 0 || indx >= layersStates.Count) return;

    layersStates[indx].Opaque = visibility;
    if (SceneBuilder2.Instance != null) {
      SetTransparency2(indx, visibility);
    }
    if (bRaiseEvent && StatesChanged != null) {
      StatesChanged(GetToPackedStates());
    }
  }

  /// <summary>
  /// `int.MinValue` means not yet found; it is cleared on each scene load.
  /// </summary>
  private int roomsLayerID = int.MinValue; 
  /// <summary>
  /// Scans the builder's objects for the first one whose collider family is "Rooms" and returns its
  /// semantic type, or its object type when the builder has no semantic types. If none is found,
  /// the value stays `int.MinValue` and the next call scans again. A null `family_name` is replaced
  /// with an empty string in place.
  /// </summary>
  public int GetRoomsLayerID() {
    if (roomsLayerID != int.MinValue) return roomsLayerID;

    List<SceneBuilder2.ObjectColliderMem> objects = SceneBuilder2.Instance.GetAllObjects();

    bool bUseGetType = SceneBuilder2.Instance.ExistSemanticTypes();
    Func<SceneBuilder2.ObjectColliderMem, bool, int> getTypeFunc = 
      (obj, getTypeAsSemantic) => { if (getTypeAsSemantic) return obj.def.semanticType; else return (int)obj.def.objectType; };

    foreach (var cur in objects) {
      if (cur == null) continue;
      if (cur.GetColliderDef().family_name == null) { cur.GetColliderDef().family_name = String.Empty; }
      if (cur.GetColliderDef().family_name == "Rooms") {
        roomsLayerID = getTypeFunc(cur, bUseGetType);
      }
      if (roomsLayerID != int.MinValue) break;
    }
    return roomsLayerID;
  }
  
  public PacketStates GetToPackedStates() {
    if (layersStates == null) return new PacketStates(0);

    //one bit per layer: the first half of the bytes keeps the visibility states
    //and the second half keeps the opaque states. 

    PacketStates states = new PacketStates(layersStates.Count); 
    int indxFirstByte = 0;
    // Example with 10 layers: 2 bytes per half, so layer 9 sets bit 1 of byte 1 for visibility and
    // bit 1 of byte 3 for opacity.
    int indxSecondByte = states.bytes.Length / 2;
    int indxBit = 0;

    for (int i = 0; i < layersStates.Count; ++i) {
      if (layersStates[i].Visible) {
        states.bytes[indxFirstByte] |= (byte)(1 << indxBit);
      }
      if (layersStates[i].Opaque) {
        states.bytes[indxSecondByte] |= (byte)(1 << indxBit);
      }
      ++indxBit;
      if (indxBit == 8) {
        indxBit = 0;
        ++indxFirstByte;
        ++indxSecondByte;
      }
    }
    return states;
  }

  /// <summary>
  /// Packets are accepted only when their length matches exactly what `GetToPackedStates` would
  /// produce for the current layer count; otherwise nothing happens.
  /// </summary>
  public void SetFromPackedStates(PacketStates states, bool bRaiseEvent = true) {
    if (layersStates == null || states.bytes == null) return;
    if (states.bytes.Length != 2* (layersStates.Count / 8 + 1)) return;

    bool bChanged = false;

    int indxFirstByte = 0;
    int indxSecondByte = states.bytes.Length / 2;
    int indxBit = 0;
    for (int i = 0; i < layersStates.Count; ++i) {
      bool visible = ((states.bytes[indxFirstByte] & (1 << indxBit)) != 0);
      if (layersStates[i].Visible != visible) {
        bChanged = true;
        // The property is set here and set again inside `SetVisibility`, which also pushes the
        // value to the builder, so `changed` fires twice for this layer.
        layersStates[i].Visible = visible;
        SetVisibility(i, visible, false);
      }

      bool opaque = ((states.bytes[indxSecondByte] & (1 << indxBit)) != 0);
      if (layersStates[i].Opaque != opaque) {
        bChanged = true;
        layersStates[i].Opaque = opaque;
        SetOpaque(i, opaque, false);
      }
      
      ++indxBit;
      if (indxBit == 8) {
        indxBit = 0;
        ++indxFirstByte;
        ++indxSecondByte;
      }
    }
    if (bChanged && bRaiseEvent && StatesChanged != null) {
      StatesChanged(GetToPackedStates());
    }
  }

    /// <summary>
    /// Ids are positions in the chosen title array, so a layer keeps its index as its id.
    /// </summary>
    private void UpdateLayersList2()
    {
        layersStates.Clear();
        statesAreDirty = true;

        var layerSet = _layerslist;
        if (SceneBuilder2.Instance.ExistSemanticTypes())
        {
            layerSet = SceneBuilder2.Instance.GetSemanticTypes();
        }

        for (int i = 0; i < layerSet.Length; ++i)
        {
            LayerState ls = new LayerState(i, layerSet[i]);
            layersStates.Add(ls);
        }

        // Layers whose type is not active in the builder become passive; every layer starts
        // visible and opaque. The new states have no `View` yet, so these setters only fire
        // `changed`.
        bool[] activeTypes = SceneBuilder2.Instance.GetLayersList(layersStates.Count);
        for (int i = 0; i < layersStates.Count; ++i)
        {
            layersStates[i].Visible = true;
            layersStates[i].Opaque = true;
            layersStates[i].Passive = !activeTypes[i];
        }
    }

  /// <summary>
  /// Index -1 tells the builder to apply the value to every layer; the transparency helpers below
  /// use it the same way.
  /// </summary>
  private void SetVisibility2(bool visibility) {
    SceneBuilder2.Instance.ShowLayer(-1, visibility);
  }

  private void SetVisibility2(int indx, bool visibility) {
    SceneBuilder2.Instance.ShowLayer(indx, visibility);
  }

  private void SetTransparency2(bool visibility) {
    SceneBuilder2.Instance.TransparencyLayer(-1, visibility);
  }

  private void SetTransparency2(int indx, bool visibility) {
    SceneBuilder2.Instance.TransparencyLayer(indx, visibility);
  }
}
