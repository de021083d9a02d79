/*
 * Keeps the runtime state of scene objects and collider objects, and queries a quantized bounding
 * volume tree. ObjectMem.PreCreate resolves an object's mesh and builds its per-LOD material list.
 * Use, Load and Update then move the object from its current LOD to a requested one, taking the
 * new mesh and materials and releasing the old ones; LoadAndCreate runs that sequence at once for
 * LOD 0. ObjectColliderMem resolves a shared collider, caches its transforms and offers property
 * lookup and highlighting. QuantizedBvh walks a flat, depth-first node array without a stack,
 * testing 16-bit quantized boxes against a box, a ray segment or a set of planes, and passes
 * matching part and triangle indexes to a callback.
 */
using UnityEngine;

public sealed partial class SceneBuilder2 {

    private partial class ObjectMem : SceneBuilder2.ObjectBaseMem {

        /// <summary>
        /// Returns true at once when already created. On any failed check it sets error and returns
        /// false, leaving isCreated false, so a later call runs every check again.
        /// </summary>
        public override bool PreCreate () {
            if(this.isCreated)
                return true;

            // Takes the largest absolute scale component; for example, scale (-3, 0.5, 2) gives 3.
            // An object whose largest component is at most 0.00001 is rejected as degenerate.
            float scaleMax = Mathf.Abs(this.def.scale.x);

            if(scaleMax < Mathf.Abs(this.def.scale.y))
                scaleMax = Mathf.Abs(this.def.scale.y);

            if(scaleMax < Mathf.Abs(this.def.scale.z))
                scaleMax = Mathf.Abs(this.def.scale.z);

            if(scaleMax <= 0.00001f) {
                this.error = true;
                return false;
            }

            int meshIndex = this.def.mesh_index;

            // mesh_index must address an entry of the shared mesh list; an out-of-range index
            // marks the object as failed instead of throwing.
            if(meshIndex < 0 || meshIndex > THIS.meshes.Count-1) {
                this.error = true;
                return false;
            }

            this.meshMem = THIS.meshes[meshIndex];

            // The mesh entry is shared by every object that uses it; its PreCreate must succeed
            // before its per-LOD material arrays can be read below.
            if(!this.meshMem.PreCreate()) {
                this.meshMem = null;
                this.error = true;
                return false;
            }

            // One material array per mesh LOD, filled by one of the two branches below.
            this.materialsMem = new MaterialMem[this.meshMem.instance.Length][];
            TextureMem[] lightMaps = null;

            // Light map references are resolved to texture entries by position. An out-of-range
            // texture_index leaves that slot null, so a surface whose lightmap_index points at it
            // later gets no light map.
            if(this.def.lightMaps != null && this.def.lightMaps.Count > 0) {
                lightMaps = new TextureMem[this.def.lightMaps.Count];

                for(int l=0; l<this.def.lightMaps.Count; l++) {
                    int textureIndex = this.def.lightMaps[l].texture_index;

                    if(textureIndex >= 0 && textureIndex <= THIS.lightMaps.Count-1) {
                        lightMaps[l] = THIS.lightMaps[textureIndex];
                    }
                }
            }

            // Objects with light maps or a full six-entry ambient cube get private copies of every
            // material, because their third texture slot and the lighting data applied in Update
            // differ from object to object.
            if(lightMaps != null || (this.def.ambientCube != null && this.def.ambientCube.Count == 6)) {
                for(int lod=0; lod<this.meshMem.instance.Length; lod++) {
                    MaterialMem[] materials = new MaterialMem[this.meshMem.instance[lod].materialsMem.Length];
                    this.materialsMem[lod] = materials;

                    for(int index=0; index<materials.Length; index++) {
                        MaterialMem materialSource = this.meshMem.instance[lod].materialsMem[index];
                        // The copy keeps the source definition and its first two texture slots.
                        // Slot 2 receives this object's light map when the surface's
                        // lightmap_index is in range, and otherwise stays null.
                        MaterialMem materialCopy = new SceneBuilder2.MaterialMem { def=materialSource.def, texturesMem=materialSource.texturesMem};
                        materialCopy.texturesMem = new TextureMem[3];
                        materialCopy.texturesMem[0] = materialSource.texturesMem[0];
                        materialCopy.texturesMem[1] = materialSource.texturesMem[1];

                        if(lightMaps != null) {
                            int lightMapIndex = this.meshMem.def.lods[lod].surfaces[index].lightmap_index;

                            if(lightMapIndex >= 0 && lightMapIndex <= lightMaps.Length-1) {
                                materialCopy.texturesMem[2] = lightMaps[lightMapIndex];
                            }
                        }

                        materials[index] = materialCopy;
                    }
                }
            } else {
                // Without per-object lighting, materials are shared and only split by object type.
                // The semantic type is used when the scene has semantic types; otherwise the
                // object type is used.
                bool is_supported = THIS.ExistSemanticTypes();
                int new_object_type = is_supported ? this.def.semanticType : (int)this.def.objectType;

                for(int lod=0; lod<this.meshMem.instance.Length; lod++) {
                    MaterialMem[] materials = new MaterialMem[this.meshMem.instance[lod].materialsMem.Length];
                    this.materialsMem[lod] = materials;

                    for(int index=0; index<materials.Length; index++) {
                        MaterialMem materialSource = this.meshMem.instance[lod].materialsMem[index];

                        // A source material not yet claimed (objectType -1) is claimed by the
                        // first object to reach it. That object and all later objects of the same
                        // type then use it directly.
                        if(materialSource.objectType == -1) {
                            materialSource.objectType = new_object_type;
                        }

                        if(materialSource.objectType == new_object_type) {
                            materials[index] = materialSource;
                            continue;
                        }

                        // Objects of any other type look for a variant in the source's
                        // otherObjectTypes list and create one if none exists, so each type gets
                        // one shared variant per source material. Example: the sources are claimed
                        // by type 2, an object of type 5 creates a variant, and the next type-5
                        // object finds and reuses it.
                        MaterialMem materialArgument = null;

                        if(materialSource.otherObjectTypes != null) {
                            for (int i = 0; i < materialSource.otherObjectTypes.Count; i++) {
                                if (materialSource.otherObjectTypes [i].objectType == new_object_type) {
                                    materialArgument = materialSource.otherObjectTypes[i];
                                    break;
                                }
                            }
                        } else {
                            materialSource.otherObjectTypes = new System.Collections.Generic.List<MaterialMem>();
                        }

                        if(materialArgument == null) {
                            materialArgument = new SceneBuilder2.MaterialMem { def=materialSource.def, texturesMem=materialSource.texturesMem};
                            materialArgument.texturesMem = new TextureMem[3];
                            materialArgument.texturesMem[0] = materialSource.texturesMem[0];
                            materialArgument.texturesMem[1] = materialSource.texturesMem[1];
                            materialArgument.objectType = new_object_type;

                            materialSource.otherObjectTypes.Add(materialArgument);
                        }

                        materials[index] = materialArgument;
                    }
                }
            }

            // Unity material arrays per LOD are only allocated here; Update fills each LOD's array
            // the first time that LOD is fully loaded.
            this.materials = new Material[this.meshMem.instance.Length][];
            bool isWater = false;

            // Only the LOD 0 materials decide whether the object is water.
            foreach(MaterialMem materialMem in materialsMem[0]) {
                if(materialMem.def.materialType == vim.MaterialDef.MaterialType.Water) {
                    isWater = true;
                    this.bWater = true;
                    break;
                }
            }

            System.Type waterScriptType = typeof(WaterTile);

            // Water objects get their own GameObject, named from the mesh index (mesh 42 gives
            // water_00042). It is placed under the scene root with the definition's transform and
            // wired to the builder's reflection, water base and main camera. Every other object
            // keeps instance null.
            if(isWater) {
                System.Type[] types = { typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), waterScriptType };
                this.instance = new GameObject(string.Format("water_{0:00000}", meshIndex), types);
                this.instance.transform.parent = Scene.vimRoot.transform;
                this.instance.transform.position = this.def.position.toUnity2();
                this.instance.transform.rotation = this.def.rotation.toUnity2();
                this.instance.transform.localScale = new Vector3(this.def.scale.x, this.def.scale.y, this.def.scale.z);
                this.instance.layer = LayerMask.NameToLayer("Water");
                WaterTile wt = instance.GetComponent<WaterTile>();
                wt.reflection = SceneBuilder2.THIS.getWaterReflection();
                wt.waterBase = SceneBuilder2.THIS.getWaterBase();
                wt.cam = SceneBuilder2.THIS.getMainCamera();
            }

            this.instanceMatrix = this.def.rotation.toUnity2(this.def.position, this.def.scale);
            this.isCreated = true;
            // layerMask holds a single bit for the layer derived from the object type; for
            // example, layer 3 gives 8.
            this.layerMask = 1 << vim.ObjectDef.type2ObjectLayer(this.def.objectType);
            return true;
        }

        // Delete temp data
        public void ClearPreCreateTmpData() {
            // Drops the per-type variant lists cached on the shared source materials; the variants
            // already placed in materialsMem stay referenced. Run it only after every object
            // sharing these meshes has done PreCreate, or later objects create new variants
            // instead of reusing the existing ones. The loop uses the LOD count from the mesh
            // definition, which must match the length of materialsMem.
            if(this.meshMem != null) {
                for(int lod=0; lod<this.meshMem.def.lods.Count; lod++) {
                    for(int index=0; index<this.materialsMem[lod].Length; index++) {
                        this.meshMem.instance[lod].materialsMem[index].otherObjectTypes = null;
                    }
                }
            }
        }

        /// <summary>
        /// True only when the mesh LOD and every material of that LOD report Used; it stops at the
        /// first one that does not.
        /// </summary>
        public bool Used(int lod) {
            if(!this.meshMem.Used(lod))
                return false;

            MaterialMem[] materials = this.materialsMem[lod];

            for(int l=0; l<materials.Length; l++) {
                if(!materials[l].Used()) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Registers use of the requested LOD's mesh and materials. A negative requestLod registers
        /// nothing.
        /// </summary>
        public void Use() {
            if(this.requestLod >= 0) {
                this.meshMem.Use(this.requestLod);
                MaterialMem[] materials = this.materialsMem[this.requestLod];

                for(int i=0; i<materials.Length; i++) {
                    materials[i].Use();
                }
            }
        }

        /// <summary>
        /// Loads the requested LOD's mesh, then each material, and returns false at the first
        /// failure so the caller can retry. requestCompleteLoaded becomes true only after all of
        /// them succeed, and a negative requestLod counts as success.
        /// </summary>
        public bool Load(SceneBuilder2 SB) {
            if(this.requestLod >= 0) {
                if(!this.meshMem.Load(SB, this.requestLod)) {
                    return false;
                }

                MaterialMem[] materials = this.materialsMem[this.requestLod];

                for(int i=0; i<materials.Length; i++) {
                    if(!materials[i].Load(SB))
                        return false;
                }

                this.requestCompleteLoaded = true;
            }

            return true;
        }

        /// <summary>
        /// Switches the object from currentLod to requestLod, and does nothing when the two already
        /// match.
        /// </summary>
        public void Update(SceneBuilder2 SB) {
            if(this.currentLod == this.requestLod)
                return;

            if(this.requestLod >= 0) {
                // meshMem.Update reports whether a new mesh became available for this LOD. For
                // objects without a GameObject, that mesh is passed to the
                // ObjectUpdatedByUnityMesh hook together with each material's definition and its
                // first texture definition (null when slot 0 is empty).
                bool isNewMesh = this.meshMem.Update(this.requestLod);

                if(isNewMesh && this.instance == null && SceneBuilder2.ObjectUpdatedByUnityMesh != null) {
                    MeshMem.Lod lodMem = this.meshMem.instance[this.requestLod];
                    int mCount = lodMem.materialsMem.Length;

                    vim.MaterialDef[] materials = new vim.MaterialDef[mCount];
                    vim.TextureDef[] textures = new vim.TextureDef[mCount];

                    for(int i=0; i<mCount; i++) {
                        MaterialMem materialMem = lodMem.materialsMem[i];
                        materials[i] = materialMem.def;
                        textures[i] = materialMem.texturesMem[0] != null? materialMem.texturesMem[0].def: null;
                    }

                    SceneBuilder2.ObjectUpdatedByUnityMesh(this.def, lodMem.mesh, materials, textures);
                }

                MaterialMem[] materials2 = this.materialsMem[this.requestLod];

                // Until Load has finished, only textures are refreshed. The method returns before
                // currentLod changes, so the old LOD stays in use and the next Update call tries
                // again.
                if(!this.requestCompleteLoaded) {
                    for(int i=0; i<materials2.Length; i++) {
                        materials2[i].UpdateTextures();
                    }

                    return;
                }

                for(int i=0; i<materials2.Length; i++) {
                    vim.LightMapDef lightMapDef = null;

                    // Each surface's lightmap_index selects the object's light map definition, the
                    // same index used for the slot-2 texture in PreCreate. When the index is out
                    // of range or the object has no light maps, null is passed.
                    if(this.def.lightMaps != null) {
                        int textureIndex = this.meshMem.instance[this.requestLod].def.surfaces[i].lightmap_index;

                        if(textureIndex >= 0 && textureIndex <= this.def.lightMaps.Count-1) {
                            lightMapDef = this.def.lightMaps[textureIndex];
                        }
                    }

                    materials2[i].Update(lightMapDef, def.ambientCube, this.meshMem.instance[this.requestLod].def);
                }

                // A LOD's Unity material array is built only once, from the material instances.
                // With shared materials these are the instances other objects of the same type
                // use, so a keyword enabled below applies to all of them.
                if(this.materials[this.requestLod] == null) {
                    this.materials[this.requestLod] = new UnityEngine.Material[materials2.Length];

                    for(int i=0; i<materials2.Length; i++) {
                        this.materials[this.requestLod][i] = materials2[i].instance;

                        // Lighting keywords are enabled only when the mesh LOD has light data and
                        // the scene lighting is not NONE. LIGHTMAP selects the light map keyword,
                        // and any other type selects the ambient map keyword.
                        if(this.meshMem.instance[this.requestLod].def.exist_lights && SB.sceneDef.environment.type != vim.EnvironmentDef.LightingType.NONE) {
                            if(SB.sceneDef.environment.type == vim.EnvironmentDef.LightingType.LIGHTMAP) {
                                this.materials[this.requestLod][i].EnableKeyword("VERTEX_COLOR_LIGHTING_LIGHTMAP");
                            } else {
                                this.materials[this.requestLod][i].EnableKeyword("VERTEX_COLOR_LIGHTING_AMBIENTMAP");
                            }
                        }
                    }
                }

                // Water objects show the new LOD by swapping the mesh and shared materials on
                // their own GameObject.
                if(this.instance != null) {
                    this.instance.GetComponent<MeshFilter>().sharedMesh = this.meshMem.instance[this.requestLod].mesh;
                    this.instance.GetComponent<Renderer>().sharedMaterials = this.materials[this.requestLod];
                }
            }

            // The previous LOD is released only after the new one is in place; when no LOD is
            // requested, the GameObject's mesh is cleared first. Water materials are never
            // released here.
            if(this.currentLod >= 0) {
                if(this.instance != null && this.requestLod == -1) {
                    this.instance.GetComponent<MeshFilter>().sharedMesh = null;
                }

                this.meshMem.UnUse(SB, this.currentLod);
                MaterialMem[] materials = this.materialsMem[this.currentLod];

                for(int i=0; i<materials.Length; i++) {
                    if(materials[i].def.materialType != vim.MaterialDef.MaterialType.Water) {
                        materials[i].UnUse();
                    }
                }
            }

            // Recording the switch last makes any repeated call a no-op until requestLod changes
            // again.
            this.currentLod = this.requestLod;
        }

        /// <summary>
        /// Creates the object synchronously at LOD 0: PreCreate, then Use, Load and, only if
        /// loading succeeded, Update. If Load fails, Use has already been called and currentLod
        /// stays unchanged.
        /// </summary>
        public override void LoadAndCreate() {
            if(this.isCreated)
                return;

            if(!PreCreate())
                return;

            this.requestLod = 0;
            this.requestCompleteLoaded = false;

            this.Use();

            if(this.Load(SceneBuilder2.THIS))
                this.Update(SceneBuilder2.THIS);
        }
    }

    /// <summary>
    /// A scene object placed by a collider definition. It shares a ColliderMem with other objects
    /// and caches its world matrix and that matrix's inverse.
    /// </summary>
    public class ObjectColliderMem : SceneBuilder2.ObjectBaseMem, SceneBuilder2.Obj {

        public vim.ObjectColliderDef    def;
        public Matrix4x4                instanceInverseMatrix;
        public SceneBuilder2.ColliderMem colliderMem;
        /// <summary>
        /// Reciprocal of the largest scale component, set in PreCreate.
        /// </summary>
        public float invScale;
        public bool transparency;

        public vim.ObjectColliderDef GetColliderDef() {
            return this.def;
        }

        public ObjectColliderMem(): base() {
        }

        /// <summary>
        /// Does nothing before PreCreate has set colliderMem.
        /// </summary>
        public override void InitUseCounter() {
            if(this.colliderMem == null)
                return;

            this.colliderMem.InitUseCounter();
        }

        /// <summary>
        /// Needs colliderMem, so it may only run after a successful PreCreate.
        /// </summary>
        public void MemCheck(SceneBuilder2 SB) {
            this.colliderMem.MemCheck(SB);
        }

        public override bool PreCreate () {
            if(this.isCreated)
                return true;

            // Largest scale component, taken without absolute values. Example: scale (2, 4, 1)
            // gives scaleMax 4, and below that gives invScale 0.25.
            float scaleMax = this.def.scale.x;

            if(scaleMax < this.def.scale.y)
                scaleMax = this.def.scale.y;

            if(scaleMax < this.def.scale.z)
                scaleMax = this.def.scale.z;

            if(scaleMax <= 0.00001f) {
                this.error = true;
                return false;
            }

            int colliderIndex = this.def.collider_index;

            // collider_index must address an entry of the shared collider list; out-of-range
            // values mark the object as failed.
            if(colliderIndex < 0 || colliderIndex > THIS.colliders.Count-1) {
                this.error = true;
                return false;
            }

            this.colliderMem = THIS.colliders[colliderIndex];

            if(!this.colliderMem.PreCreate()) {
                this.colliderMem = null;
                this.error = true;
                return false;
            }

            this.instanceMatrix = this.def.rotation.toUnity2(this.def.position, this.def.scale);
            // Computed once, here, from instanceMatrix; it has to be recomputed whenever
            // instanceMatrix changes.
            this.instanceInverseMatrix = this.instanceMatrix.inverse;
            this.isCreated = true;
            this.invScale = 1.0f / scaleMax;
            this.layerMask = 1 << vim.ObjectDef.type2ObjectLayer(this.def.objectType);
            return true;
        }

        /// <summary>
        /// Reports loaded whenever the builder's file map is in use, without asking the collider;
        /// otherwise it defers to colliderMem.
        /// </summary>
        public bool Loaded(SceneBuilder2 SB) {
            if(SB.fileMap.isUsed)
                return true;

            return this.colliderMem.Loaded();
        }

        /// <summary>
        /// Registers use and starts loading the collider, then sets currentLod to 0 whatever Load
        /// did.
        /// </summary>
        public void Load(SceneBuilder2 SB) {
            this.colliderMem.Use();
            this.colliderMem.Load(SB);
            this.currentLod = 0;
        }

        public override void LoadAndCreate() {
            if(this.isCreated)
                return;

            if(!PreCreate())
                return;

            this.Load(SceneBuilder2.THIS);
        }

        /// <summary>
        /// Looks up one property through the scene's property store. Objects with all three
        /// descriptor indexes negative have no properties and get false. A missing store also gives
        /// false, and any exception is logged and turned into false.
        /// </summary>
        public bool GetProperty(string key, out string value) {
            value = null;

            if(this.def.descriptor_index < 0 && this.def.parent_group_index64 < 0 && this.def.obj_descriptor_index64 < 0)
                return false;

            if(SceneBuilder2.THIS.sceneProps == null)
                return false;

            try {
                return SceneBuilder2.THIS.sceneProps.GetProperty(this.def, key, out value);
            } catch(System.Exception e) {
                DebugConsole.Log(e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Same as the single-key lookup, with a group key also passed to the store.
        /// </summary>
        public bool GetProperty(string key, string groupkey, out string value) {
            value = null;

            if(this.def.descriptor_index < 0 && this.def.parent_group_index64 < 0 && this.def.obj_descriptor_index64 < 0)
                return false;

            if(SceneBuilder2.THIS.sceneProps == null)
                return false;

            try {
                return SceneBuilder2.THIS.sceneProps.GetProperty(this.def, key, groupkey, out value);
            } catch(System.Exception e) {
                DebugConsole.Log(e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Collects all descriptions of the object into a fresh ObjectDescripData and returns its
        /// list. It returns null in the same cases in which GetProperty returns false, including on
        /// an exception.
        /// </summary>
        public System.Collections.Generic.IList<vim.EntryStringString> LoadProperties() {
            if(this.def.descriptor_index < 0 && this.def.parent_group_index64 < 0 && this.def.obj_descriptor_index64 < 0)
                return null;

            if(SceneBuilder2.THIS.sceneProps == null)
                return null;

            try {
                vim.ObjectDescripData data = new vim.ObjectDescripData();
                SceneBuilder2.THIS.sceneProps.GetProperties(def, data, true);
                return data.descriptions;
            } catch(System.Exception e) {
                DebugConsole.Log(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Turning the highlight on builds a mesh from the collider and registers it with a
        /// highlight material kept per color, so each color's material is created once and reused.
        /// Registering again replaces the wrapper stored for this object. Turning it off removes
        /// the wrapper and destroys its mesh; objects that are not registered are ignored.
        /// </summary>
        public void BackLightWithColor(bool state, Color color) {
            if(state) {
                Mesh mesh = this.colliderMem.CreateMesh();

                if(mesh != null) {
                    BacklightObjectWrapper wrapper = new BacklightObjectWrapper();
                    wrapper.backlightMesh = mesh;

                    if(!THIS.highLightingMaterialsByColor.ContainsKey(color)) {
                        THIS.highLightingMaterialsByColor[color] = THIS.CreateHighlightMaterialForColor(color);
                    }

                    wrapper.backlightMaterial = (THIS.highLightingMaterialsByColor[color]);
                    wrapper.backlightObject = this;
                    THIS.backlightObjects[this] = wrapper;
                }

            } else if(THIS.backlightObjects.Count > 0) {
                if(!THIS.backlightObjects.ContainsKey(this))
                    return;

                BacklightObjectWrapper wrapper = THIS.backlightObjects[this];

                if(wrapper != null) {
                    THIS.backlightObjects.Remove(this);
                    GameObject.Destroy(wrapper.backlightMesh);
                }
            }

            // request screenshot for disabling
            THIS.renderDisableScreenshotRequest();
        }

        public float getRadius () {
            return this.radius;
        }
    }

    public partial class QuantizedBvh{
        /// <summary>
        /// Bounds of the whole tree; queries are clamped to them before quantizing.
        /// </summary>
        internal Vector3 m_bvhAabbMin;
        internal Vector3 m_bvhAabbMax;
        /// <summary>
        /// Per-axis factor that turns an offset from m_bvhAabbMin into 16-bit quantized units.
        /// </summary>
        internal Vector3 m_bvhQuantization;
        /// <summary>
        /// End of the node range that every query walks. The array must hold at least
        /// m_curNodeIndex + 1 entries, since each walk reads the node at the end index before its
        /// loop ends.
        /// </summary>
        internal int m_curNodeIndex;
        /// <summary>
        /// Nodes in depth-first order: a subtree follows its root, and an inner node's escape index
        /// is the distance to the node just after its subtree. A leaf marked as extended is
        /// followed by an extra node listing further triangle indexes.
        /// </summary>
        internal Node[] m_quantizedContiguousNodes;
        public bool useExNode = true;
        public Node[] quantizedLeafNodes;
        /// <summary>
        /// Scratch arrays for ray walks, overwritten on every call instead of being allocated.
        /// </summary>
        uint[] _walk_sign = new uint[3];
        Vector3[] _walk_bounds = new Vector3[2];

        public QuantizedBvh(){
        }

        /// <summary>
        /// Reports every leaf in array order without any bound test. The callback receives the node
        /// by ref along with its part and triangle index.
        /// </summary>
        public void reportNodex(NodeCallback nodeCallback){
            walkStacklessQuantizedTree(nodeCallback, 0, m_curNodeIndex);
        }

        void walkStacklessQuantizedTree(NodeCallback nodeCallback, int startNodeIndex, int endNodeIndex) 
        {
            int curIndex = startNodeIndex;
            Node currentnode = m_quantizedContiguousNodes[startNodeIndex];

            while (curIndex < endNodeIndex) {

                bool isLeafNode = currentnode.isLeafNode();
                bool isEnode = isLeafNode && currentnode.isExNode();

                if (isLeafNode) {
                    if (isEnode) {
                        int tid,tri,n;
                        currentnode.getInfo(out tid,out tri,out n);

                        nodeCallback (ref currentnode,tid,tri);

                        // An extended leaf first reports its own triangle, then n more from the
                        // node after it. That following node is skipped afterwards, so it is never
                        // read as a node.
                        Node currentnode_ex = m_quantizedContiguousNodes[curIndex+1];
                        for (int i = 0; i < n; i++) {
                            nodeCallback (ref currentnode,tid,currentnode_ex.getExTriangleIndex(i));
                        }
                    } else {
                        nodeCallback (ref currentnode,currentnode.getPartId(),currentnode.getTriangleIndex());
                    }
                }

                curIndex++;
                if (isEnode)
                    curIndex++;
                currentnode = m_quantizedContiguousNodes[curIndex];
            }
        }

        /// <summary>
        /// Clamps the query box to the tree bounds and returns without callbacks when the two do
        /// not intersect. Clamping also keeps the offsets that quantize works on from going
        /// negative.
        /// </summary>
        public void reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback,Vector3 aabbMin,Vector3 aabbMax) {
            aabbMin = Extension.max(aabbMin,ref m_bvhAabbMin);
            aabbMax = Extension.min(aabbMax,ref m_bvhAabbMax);
            if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z) {
                return;
            }

            AabbV quantizedQueryAabbMin;quantizedQueryAabbMin = new AabbV();
            AabbV quantizedQueryAabbMax;quantizedQueryAabbMax = new AabbV();

            // Min is rounded down and max is rounded up, so the quantized box never shrinks the
            // query.
            quantize(ref quantizedQueryAabbMin,ref aabbMin,false);
            quantize(ref quantizedQueryAabbMax,ref aabbMax,true);

            walkStacklessQuantizedTree(nodeCallback,ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
        }

        void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, ref AabbV quantizedQueryAabbMin, ref AabbV quantizedQueryAabbMax, int startNodeIndex, int endNodeIndex) 
        {
            int curIndex = startNodeIndex;
            Node currentnode = m_quantizedContiguousNodes[startNodeIndex];

            // An inner node whose box misses the query is skipped together with its whole subtree
            // through the escape index. Overlapping inner nodes and all leaves advance to the next
            // node.
            while (curIndex < endNodeIndex) {
                bool aabbOverlap = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin,ref quantizedQueryAabbMax, ref currentnode.aabbMin, ref currentnode.aabbMax);
                bool isLeafNode = currentnode.isLeafNode();
                bool isEnode = isLeafNode && currentnode.isExNode();
                if (isLeafNode && aabbOverlap){
                    if (isEnode) {
                        int tid,tri,n;
                        currentnode.getInfo(out tid,out tri,out n);

                        nodeCallback (tid,tri);

                        Node currentnode_ex = m_quantizedContiguousNodes[curIndex+1];
                        for (int i = 0; i < n; i++) {
                            nodeCallback (tid,currentnode_ex.getExTriangleIndex(i));
                        }
                    } else {
                        nodeCallback (currentnode.getPartId(),currentnode.getTriangleIndex());
                    }
                }

                if ((aabbOverlap || isLeafNode) == false) {
                    int escapeIndex = currentnode.getEscapeIndex();
                    curIndex +=escapeIndex;
                } else {
                    curIndex++;
                    if (isEnode)
                        curIndex++;
                }

                currentnode = m_quantizedContiguousNodes[curIndex];
            }
        }

        /// <summary>
        /// Finds leaves whose boxes are hit by the segment from raySource to rayTarget.
        /// </summary>
        public void reportBoxCastOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget) {
            walkStacklessQuantizedTreeAgainstRay(nodeCallback, ref raySource, ref rayTarget, 0, m_curNodeIndex);
        }

        void walkStacklessQuantizedTreeAgainstRay(NodeOverlapCallback nodeCallback, ref Vector3 raySource, ref Vector3 rayTarget, int startNodeIndex, int endNodeIndex) {
            int curIndex = startNodeIndex;
            Node currentnode = m_quantizedContiguousNodes[startNodeIndex];
            // calc bound
            Vector3 rayDir = rayTarget - raySource;
            rayDir.Normalize();

            // After normalizing, lambda_max is the segment length, the largest ray parameter that
            // counts as a hit; from (0,0,0) to (3,4,0) it is 5.
            float lambda_max = Vector3.Dot(rayDir, rayTarget - raySource);
            // From here rayDir holds the inverse direction. Zero components are replaced by 1e-18,
            // so their inverse is a huge finite value instead of a division by zero.
            rayDir.x = 1.0f / (rayDir.x == 0.0f ? 1e-18f : rayDir.x);
            rayDir.y = 1.0f / (rayDir.y == 0.0f ? 1e-18f : rayDir.y);
            rayDir.z = 1.0f / (rayDir.z == 0.0f ? 1e-18f : rayDir.z);
            // ray direction is inverse
            _walk_sign[0] = (uint)(rayDir.x < 0.0 ? 1 : 0);
            _walk_sign[1] = (uint)(rayDir.y < 0.0 ? 1 : 0);
            _walk_sign[2] = (uint)(rayDir.z < 0.0 ? 1 : 0);

            // The segment's own bounding box, clamped to the tree bounds, serves as a cheap
            // quantized pre-filter before the exact ray test; aabbCenter holds its minimum corner.
            Vector3 aabbCenter = raySource;
            Vector3 aabbMax = raySource;
            aabbCenter = Extension.min(aabbCenter,ref rayTarget);
            aabbMax = Extension.max(aabbMax,ref rayTarget);

            aabbCenter = Extension.max(aabbCenter,ref m_bvhAabbMin);
            aabbMax = Extension.min(aabbMax,ref m_bvhAabbMax);
            if (aabbCenter.x > aabbMax.x || aabbCenter.y > aabbMax.y || aabbCenter.z > aabbMax.z) {
                return;
            }


            AabbV quantizedQueryAabbMin;quantizedQueryAabbMin = new AabbV();
            AabbV quantizedQueryAabbMax;quantizedQueryAabbMax = new AabbV();

            quantize(ref quantizedQueryAabbMin,ref aabbCenter,false);
            quantize(ref quantizedQueryAabbMax,ref aabbMax,true);

            while (curIndex < endNodeIndex) {

                float tmin = 1.0f;

                bool aabbOverlap = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref currentnode.aabbMin, ref currentnode.aabbMax);
                bool under_ray = false;

                // Only nodes that pass the box pre-filter are unquantized and tested against the
                // ray; otherwise under_ray stays false.
                if (aabbOverlap) {
                    _walk_bounds[0] = unQuantize(ref currentnode.aabbMin);
                    _walk_bounds[1] = unQuantize(ref currentnode.aabbMax);

                    under_ray = rayAabb2(ref raySource, ref rayDir, _walk_sign, _walk_bounds, ref tmin, 0.0f, lambda_max);
                }

                bool isLeafNode = currentnode.isLeafNode();
                bool isEnode = isLeafNode && currentnode.isExNode();
                if (isLeafNode && under_ray) {

                    if(isEnode){  // Extension
                        int tid,tri,n;
                        currentnode.getInfo(out tid,out tri,out n);

                        nodeCallback(tid,tri);

                        Node currentnode_ex = m_quantizedContiguousNodes[curIndex+1];
                        for(int i=0;i<n;i++){
                            nodeCallback(tid,currentnode_ex.getExTriangleIndex(i));
                        }
                    }else{// normal
                        nodeCallback(currentnode.getPartId(),currentnode.getTriangleIndex());
                    }
                }

                // A non-leaf node that the segment misses is skipped along with its subtree.
                if ((under_ray || isLeafNode) == false ) {
                    int escapeIndex = currentnode.getEscapeIndex();
                    curIndex += escapeIndex;
                } else {
                    curIndex++;
                    if (isEnode)
                        curIndex++;
                }

                currentnode = m_quantizedContiguousNodes[curIndex];
            }
        }

        /// <summary>
        /// Slab test: it intersects, axis by axis, the parameter ranges in which the ray lies
        /// between the box's two planes. Example: from (0,0,0) with direction (1,0,0) against
        /// bounds (2,-1,-1) to (3,1,1), x gives 2 to 3, while y and z get huge ranges from the 1e18
        /// inverse. The result is tmin 2 and tmax 3, a hit when lambda_max is above 2.
        /// </summary>
        bool rayAabb2(ref Vector3 rayFrom, ref Vector3 rayInvDirection, uint[] raySign, Vector3[] bounds, ref float tmin, float lambda_min, float lambda_max) 
        {
            float tmax, tymin, tymax, tzmin, tzmax;
            tmin = (bounds[raySign[0]].x - rayFrom.x) * rayInvDirection.x;
            tmax = (bounds[1-raySign[0]].x - rayFrom.x) * rayInvDirection.x;
            tymin = (bounds[raySign[1]].y - rayFrom.y) * rayInvDirection.y;
            tymax = (bounds[1-raySign[1]].y - rayFrom.y) * rayInvDirection.y;

            if ((tmin > tymax) || (tymin > tmax))
                return false;

            if (tymin > tmin)
                tmin = tymin;

            if (tymax < tmax)
                tmax = tymax;

            tzmin = (bounds[raySign[2]].z - rayFrom.z) * rayInvDirection.z;
            tzmax = (bounds[1-raySign[2]].z - rayFrom.z) * rayInvDirection.z;

            if ((tmin > tzmax) || (tzmin > tmax))
                return false;

            if (tzmin > tmin)
                tmin = tzmin;

            if (tzmax < tmax)
                tmax = tzmax;

            // A hit needs the entry parameter to come before the segment end and the exit
            // parameter to come after its start.
            return tmin < lambda_max && tmax > lambda_min;
        }

        /// <summary>
        /// Reports leaves whose boxes are not fully behind any plane, using the walk that can
        /// report whole subtrees at once.
        /// </summary>
        public void reportPlanesOverlappingNodex(NodeOverlapCallback nodeCallback, Plane[] planes) {
            walkStacklessQuantizedTreeNoEx(nodeCallback, planes, 0, m_curNodeIndex);
        }

        /// <summary>
        /// Like the box walk, except that a node passes when its box is not entirely behind any
        /// plane. Extended leaves also report the extra triangles stored in the node after them.
        /// </summary>
        void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex) 
        {
            int curIndex = startNodeIndex;
            Node currentnode = m_quantizedContiguousNodes[startNodeIndex];

            while (curIndex < endNodeIndex) {
                // test planes
                bool planeOverlap = testPlanes(ref currentnode, planes);

                bool isLeafNode = currentnode.isLeafNode();
                bool isEnode = isLeafNode && currentnode.isExNode();
                if (isLeafNode && planeOverlap) {
                    if (isEnode) {
                        int tid,tri,n;
                        currentnode.getInfo(out tid,out tri,out n);

                        nodeCallback (tid,tri);

                        Node currentnode_ex = m_quantizedContiguousNodes[curIndex+1];
                        for (int i = 0; i < n; i++) {
                            nodeCallback (tid,currentnode_ex.getExTriangleIndex(i));
                        }
                    } else {
                        nodeCallback (currentnode.getPartId(),currentnode.getTriangleIndex());
                    }
                }

                if ((planeOverlap || isLeafNode) == false) {
                    int escapeIndex = currentnode.getEscapeIndex();
                    curIndex +=escapeIndex;
                } else {
                    curIndex++;
                    if (isEnode)
                        curIndex++;
                }

                currentnode = m_quantizedContiguousNodes[curIndex];
            }
        }

        /// <summary>
        /// For each plane it tests the box corner farthest along the normal. If even that corner is
        /// not on the positive side, the whole box is behind the plane and the node fails. Example:
        /// a normal of (0,1,0) through the origin and a box with y from -3 to -1 tests y = -1,
        /// which is behind, so the result is false.
        /// </summary>
        bool testPlanes(ref Node node, Plane[] planes) {
            Vector3 nodeMin = unQuantize(ref node.aabbMin);
            Vector3 nodeMax = unQuantize(ref node.aabbMax);

            for (int i = 0; i < planes.Length; i++) {
                Plane plane = planes[i];
                Vector3 nor = plane.normal;

                Vector3 min = new Vector3(nor.x > 0? nodeMax.x: nodeMin.x,
                    nor.y > 0? nodeMax.y: nodeMin.y,
                    nor.z > 0? nodeMax.z: nodeMin.z);

                if (!plane.GetSide(min)) {
                    return false; // below the plane; outside
                }
            }

            return true;
        }

        /// <summary>
        /// Plane walk that classifies each node with testPlanesCode instead of a pass-or-fail test.
        /// </summary>
        void walkStacklessQuantizedTreeNoEx(NodeOverlapCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex) 
        {
            int curIndex = startNodeIndex;
            Node currentnode = m_quantizedContiguousNodes[startNodeIndex];
            Code result = Code.PARTIAL;

            while (curIndex < endNodeIndex) {
                result = testPlanesCode(ref currentnode, planes);
                bool isLeafNode = currentnode.isLeafNode();

                // When the result equals default(Code) for an inner node, no further plane tests
                // run. The loop scans up to the escape target, reports every leaf in between, and
                // leaves curIndex at the node after the subtree.
                if (result == default(Code) && isLeafNode == false) {
                    // report every leaf of the subtree
                    int escapeIndex = currentnode.getEscapeIndex();
                    int skipIndex = curIndex + escapeIndex;

                    curIndex++;

                    for (; curIndex < skipIndex; curIndex++) {
                        currentnode = m_quantizedContiguousNodes[curIndex];

                        if (currentnode.isLeafNode()) {
                            nodeCallback (currentnode.getPartId(),currentnode.getTriangleIndex());
                        }
                    }
                } else {
                    // Otherwise any result except OUTSIDE counts as overlap. Overlapping leaves
                    // are reported, inner nodes that are outside skip their subtree, and
                    // everything else moves to the next node.
                    bool planeOverlap = result != Code.OUTSIDE;

                    if (isLeafNode && planeOverlap) {
                        nodeCallback (currentnode.getPartId(),currentnode.getTriangleIndex());
                    }

                    if (planeOverlap == false && isLeafNode == false) {
                        int escapeIndex = currentnode.getEscapeIndex();
                        curIndex += escapeIndex;
                    } else {                        
                        curIndex++;
                    }
                }

                currentnode = m_quantizedContiguousNodes[curIndex];
            }
        }

        /// <summary>
        /// Returns OUTSIDE as soon as the corner farthest along some plane's normal is behind that
        /// plane. It returns PARTIAL when no plane rejects the box but, for some plane, the corner
        /// farthest against the normal is behind it, meaning the box crosses that plane; otherwise
        /// it returns INSIDE. Example: a normal of (0,1,0) through the origin and a box with y from
        /// -1 to 2: y = 2 passes and y = -1 is behind, so the result is PARTIAL.
        /// </summary>
        Code testPlanesCode(ref Node node, Plane[] planes) {
            Vector3 nodeMin = unQuantize(ref node.aabbMin);
            Vector3 nodeMax = unQuantize(ref node.aabbMax);

            bool result = false;

            for (int i = 0; i < planes.Length; i++) {
                Plane plane = planes[i];
                Vector3 nor = plane.normal;

                Vector3 nmin = new Vector3(nor.x > 0? nodeMax.x: nodeMin.x,
                    nor.y > 0? nodeMax.y: nodeMin.y,
                    nor.z > 0? nodeMax.z: nodeMin.z);
                bool pmin = plane.GetSide(nmin);
                if (pmin == false) return Code.OUTSIDE; // below the plane; outside

                Vector3 pmax = new Vector3(-nor.x > 0? nodeMax.x: nodeMin.x,
                    -nor.y > 0? nodeMax.y: nodeMin.y,
                    -nor.z > 0? nodeMax.z: nodeMin.z);
                if (plane.GetSide(pmax) == false) result =  true;
            }

            if (result) {
                return Code.PARTIAL;
            }
            return Code.INSIDE;
        }

        /// <summary>
        /// The boxes overlap unless they are separated on some axis. Touching faces count as
        /// overlap, because the comparisons are strict.
        /// </summary>
        bool testQuantizedAabbAgainstQuantizedAabb(ref AabbV aabbMin1, ref AabbV aabbMax1, ref AabbV aabbMin2, ref AabbV aabbMax2)
        {
            if (aabbMin1.x > aabbMax2.x) return false;
            if (aabbMax1.x < aabbMin2.x) return false;
            if (aabbMin1.y > aabbMax2.y) return false;
            if (aabbMax1.y < aabbMin2.y) return false;
            if (aabbMin1.z > aabbMax2.z) return false;
            if (aabbMax1.z < aabbMin2.z) return false;
            return true;
        }

        /// <summary>
        /// Maps a point to 16-bit units relative to m_bvhAabbMin. A min corner is truncated and its
        /// lowest bit cleared; a max corner gets 1 added, is truncated and has its lowest bit set.
        /// Example: a scaled x of 11.2 gives min 10 and max 13, and 10.7 gives 10 and 11. Callers
        /// clamp points to the tree bounds first, so the offsets are never negative.
        /// </summary>
        public void quantize(ref AabbV res, ref Vector3 point,bool isMax)
        {
            Vector3 point2 = point - m_bvhAabbMin;
            point2.x *= m_bvhQuantization.x;
            point2.y *= m_bvhQuantization.y;
            point2.z *= m_bvhQuantization.z;

            if (isMax) {
                res.x = (ushort)((ushort)(point2.x + 1f) | (ushort)1);
                res.y = (ushort)((ushort)(point2.y + 1f) | (ushort)1);
                res.z = (ushort)((ushort)(point2.z + 1f) | (ushort)1);

            } else {
                res.x = (ushort)((ushort)point2.x & (ushort)65534);
                res.y = (ushort)((ushort)point2.y & (ushort)65534);
                res.z = (ushort)((ushort)point2.z & (ushort)65534);
            }
        }

        /// <summary>
        /// Clamps the point into the tree bounds first, so quantize never sees an offset below
        /// m_bvhAabbMin.
        /// </summary>
        void quantizeWithClamp(ref AabbV res, ref Vector3 point2,bool isMax)
        {
            Vector3 clampedPoint = point2;
            clampedPoint = Extension.max(clampedPoint,ref m_bvhAabbMin);
            clampedPoint = Extension.min(clampedPoint,ref m_bvhAabbMax);
            quantize(ref res, ref clampedPoint, isMax);
        }
    }


}
