/*
 * Loads, deduplicates and stores the chunks of a scene (textures, lightmaps, materials, meshes,
 * objects, lights), each identified by a 64-bit content hash. LoadChunks parses a VimTable of
 * per-category hash lists for a revision and records which hashes count as inserted. It then
 * rebuilds each category list in hash-list order, either one category after another or on delegate
 * worker threads, reusing chunks already held in chunksHashMap and fetching the rest through the
 * project's load filters. Cross references, such as material maps to textures and objects to
 * meshes, arrive as placeholder ids and are resolved once the target list is complete.
 * CollectChunks hashes every chunk, keeps the first chunk per hash and rewrites whatever pointed
 * at the duplicates, while PutChunks sends the chunks the put filters do not skip. ProgressHelper
 * shares one progress bar among the categories, and currentRevision and currentVimTable are
 * static, so every instance shares them.
 */
using System.IO;
using LitJson;
using vib;
using vib.description;
using Amazon.S3.Model;
using vib.scene;

using System;
using System.Linq;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using vib.difference;
using MindTouch.IO;

namespace amazon.lib
{
    /// <summary>
    /// Works on the chunk lists Textures, LightMaps, Materials, Meshes, Objects and Lights and on
    /// Environment, all taken from vib.scene.Scene. A chunk's Id is expected to equal its position
    /// in its list, and the loaders, CollectChunks and FixChunksId restore that after they change a
    /// list.
    /// </summary>
    internal class Scene2 : vib.scene.Scene
    {
        /// <summary>
        /// Thrown by UpdateChunks when the server's hash list for a category has a different length
        /// from the local chunk list, so hashes cannot be paired with chunks by position.
        /// </summary>
        public class NeedCommitException : Exception
        {
            public NeedCommitException(string msg) : base(msg) { }
        }


        /// <summary>
        /// Splits one BelbevikProgressArgs among the six chunk categories. Each category's share is
        /// its chunk count times a fixed weight, divided by the weighted total, so the shares add
        /// up to 1 whenever any category has chunks.
        /// </summary>
        private class ProgressHelper
        {
            /// <summary>
            /// The enum values index both objWeight and c, so their order must match the weight
            /// array and the order of the constructor's arguments.
            /// </summary>
            public enum objType { tex=0, lm=1, mtrl=2, light=3, mesh=4, obj=5 };
            private float total_w;
            private int[] c;
            /// <summary>
            /// Relative cost of one chunk in each category, in objType order. The six weights add
            /// up to 1.0, and one texture counts 65 times as much as one light.
            /// </summary>
            private static readonly float[] objWeight = new float[]{ 0.65f, 0.20f, 0.01f, 0.01f, 0.11f, 0.02f };
            private BelbevikProgressArgs progress;

            public ProgressHelper(BelbevikProgressArgs progress, int tex, int lm, int m, int l, int mesh, int o)
            {
                this.progress = progress;
                // Worked example: 10 textures, 0 lightmaps, 5 materials, 2 lights, 4 meshes and 8
                // objects give a total of 6.5 + 0 + 0.05 + 0.02 + 0.44 + 0.16 = 7.17.
                total_w = tex*objWeight[(int)objType.tex] + lm*objWeight[(int)objType.lm] + m*objWeight[(int)objType.mtrl] + l*objWeight[(int)objType.light] + mesh*objWeight[(int)objType.mesh] + o*objWeight[(int)objType.obj];
                c = new int[] { tex, lm, m, l, mesh, o };
            }

            internal float getStep(objType t)
            {
                // Returns the category's share of the whole bar. With the numbers above, textures
                // get 6.5 / 7.17 ≈ 0.907 and meshes get 0.44 / 7.17 ≈ 0.061. When every count is
                // zero the total is zero, and the method returns 0 instead of dividing.
                return total_w != 0 ? c[(int)t] * objWeight[(int)t] / total_w : 0.0f;
            }

            /// <summary>
            /// Advances the bar by a whole category share in one step. The put methods use it when
            /// a category is skipped, so the bar still reaches its end.
            /// </summary>
            public void IncrementFor(objType t)
            {
                if (progress != null)
                    progress.Increment(getStep(t), null, false);
            }

            /// <summary>
            /// Tracks progress for one category. currentStep is the category's share and itemsCount
            /// its number of chunks, so each item advances the bar by an equal slice of that share.
            /// </summary>
            public class Item
            {
                private float currentStep;
                private int itemsCount;
                private BelbevikProgressArgs progress;

                internal Item(BelbevikProgressArgs progress, float step, int count)
                {
                    this.progress = progress;
                    currentStep = step;
                    itemsCount = count;
                }

                /// <summary>
                /// Takes a fraction of the category share, as reported by a batch writer; a step of
                /// 0.25 with a share of 0.8 advances the bar by 0.2. This overload uses progress
                /// directly, so it needs a non-null progress.
                /// </summary>
                public void IncrementProgress(float step)
                {
                    progress.Increment(step*currentStep, null, false);
                }

                public void IncrementProgress()
                {
                    // Adds one per-chunk slice. With the texture share of 0.907 and 10 textures,
                    // each call adds about 0.0907, so one call per chunk uses up exactly the
                    // category's share.
                    float step = currentStep / itemsCount;
                    if (progress != null)
                        progress.Increment(step, null, false);
                }

                /// <summary>
                /// Returns a child progress that covers scale times the category share, half of it
                /// by default.
                /// </summary>
                public BelbevikProgressArgs createChild(float scale = 0.5f)
                {
                    return progress.Child(currentStep * scale, null, 1.0f);
                }
            }

            /// <summary>
            /// The share and count come from the counts fixed when the helper was built, not from
            /// the lists as they are now.
            /// </summary>
            public Item CreateFor(objType t)
            {
                Item item = new Item(progress, getStep(t), c[(int)t]);
                return item;
            }
        }

        /// <summary>
        /// A scene counts as loaded once it holds at least one mesh.
        /// </summary>
        [vib.scene.Hidden] public bool IsLoaded { get { return Meshes.Count > 0; } }

        /// <summary>
        /// These names serve as keys into categoryChanges, categoryLocallyChanges and
        /// categoryConflicts. They are also the storage category passed to reads, writes and
        /// statistics.
        /// </summary>
        internal const string TexturesCategory = "Textures"
            , LightMapsCategory = "LightMaps"
            , MaterialsCategory = "Materials"
            , LightsCategory = "Lights"
            , MeshesCategory = "Meshes"
            , ObjectsCategory = "Objects";

        [vib.scene.Hidden] internal int NumChunks { get { return chunksHashMap.Count; } }
        /// <summary>
        /// Maps a content hash to the first chunk seen with that hash, across all categories at
        /// once. UpdateChunks fills it, and findChunk, AddExisting and CreateLoadFilter read it to
        /// reuse chunks instead of loading them again.
        /// </summary>
        [vib.scene.Hidden] internal IDictionary<ulong, vib.scene.Chunk> chunksHashMap = new Dictionary<ulong, vib.scene.Chunk>(LitJson.UInt64Comparer.Instance);
        /// <summary>
        /// Per-category Changes whose inserted list holds hash strings. An inserted list that is
        /// present but empty makes both the load filter and the put filter null, so that category
        /// is skipped.
        /// </summary>
        [vib.scene.Hidden] internal IDictionary<string, Changes> categoryChanges, categoryLocallyChanges;
        /// <summary>
        /// Per-category map from chunk id to string. It is created lazily under
        /// categoryConflictsLock and handed to the project's load filter.
        /// </summary>
        [vib.scene.Hidden] internal IDictionary<string, IDictionary<int, string>> categoryConflicts;

        /// <summary>
        /// Static, so every Scene2 sees the last revision given to LoadChunks or PutChunks.
        /// CurrentRevisionStr formats it in invariant culture for writes.
        /// </summary>
        internal static int currentRevision;
        internal static VimTable currentVimTable;
        private BelbevikProject project;
        internal static string CurrentRevisionStr { get { return Scene2.currentRevision.ToString(System.Globalization.CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Guards the lazy creation of categoryConflicts, because LoadChunksMultiThread runs
        /// CreateLoadFilter on several worker threads at the same time.
        /// </summary>
        private object categoryConflictsLock = new object();

        internal Scene2(BelbevikProject project)
        {
            this.project = project;
        }

        /// <summary>
        /// Drives the parser over the stream. Parse yields progress values as it goes, each is
        /// passed on to progress, and the bar is set to 1 once the enumeration ends. The
        /// SceneBuilder is bound to the parser and this scene before parsing begins. Returns the
        /// parser's error text; progress must not be null.
        /// </summary>
        internal string LoadFromStream(Stream stream, BelbevikProgressArgs progress)
        {
            var parser = new Parser();
            var instanceSceneBuilder = new Serializer.SceneBuilder(parser, this);
            float value;
            foreach (float pvalue in parser.Parse(stream))
            {
                value = pvalue;
                progress.SetValue(Convert.ToSingle(value));
            }
            progress.SetValue(1.0f);

            return parser.Error;
        }

        /// <summary>
        /// Swaps a material map that points at a duplicate texture (id.Key) for the kept texture at
        /// index id.Value. It relies on indexes from before any removal, so it must run before
        /// removeUnusedAndUpdateChunksId renumbers the list.
        /// </summary>
        void correctMatTexture(ref Texture map, KeyValuePair<int, int> id)
        {
            if (map != null && map.Id == id.Key)
                map = Textures[id.Value];
        }

        /// <summary>
        /// Removes every element whose Id is the duplicate side of a pair, then sets each remaining
        /// element's Id to its new position. For example, ids 0 to 4 with the pair (3, 1) remove
        /// element 3, and the remaining elements get ids 0, 1, 2 and 3.
        /// </summary>
        static void removeUnusedAndUpdateChunksId<T>(IList<T> chunks, List<KeyValuePair<int, int>> lst)
        {
            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i] as ISceneElement;
                if (chunk != null && lst.Exists(it => it.Key == chunk.Id))
                {
                    chunks.RemoveAt(i);
                    // Steps back after RemoveAt so that the element which slid into slot i is
                    // checked too.
                    i--;
                    continue;
                }
            }
            // Renumber items
            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i] as ISceneElement;
                if (chunk != null)
                    chunk.Id = i;
            }
        }

        /// <summary>
        /// Assigns a hash to every chunk, category by category, and drops duplicates. Each
        /// category's callback first repoints whatever refers to it at the kept chunk, then removes
        /// the duplicates and renumbers ids: material maps and skybox ids for textures, object
        /// lightmaps for lightmaps, mesh surfaces for materials, objects for meshes, and lights for
        /// objects. Passing a vimTable uses the server's hashes; without one, hashes are computed
        /// from chunk data.
        /// </summary>
        internal void CollectChunks(VimTable vimTable = null)
        {
            var sw = Stopwatch.StartNew();
            Belbevik.SetWriteChunksAsId(false);

            // Points material maps and skybox ids from each duplicate texture at the kept one,
            // using indexes from before the removal.
            UpdateChunks(Textures, vimTable == null ? null : vimTable.Textures, delegate (List<KeyValuePair<int, int>> lst)
            {
                foreach (var id in lst)
                {
                    foreach (var mat in Materials)
                    {
                        correctMatTexture(ref mat.DiffuseMap, id);
                        correctMatTexture(ref mat.SpecularMap, id);
                        correctMatTexture(ref mat.NormalMap, id);
                    }
                    if (Environment.SkyBoxTexturesId != null)
                    {
                        for (int i = 0; i < Environment.SkyBoxTexturesId.Length; i++)
                            if (Environment.SkyBoxTexturesId[i] == id.Key)
                                Environment.SkyBoxTexturesId[i] = id.Value;
                    }
                }
                // Skybox textures are stored as indexes, which shift when duplicates are removed.
                // The texture objects are therefore captured here and looked up again with IndexOf
                // afterwards.
                Texture[] skyTex = null;
                if (Environment.SkyBoxTexturesId != null)
                {
                    skyTex = new Texture[Environment.SkyBoxTexturesId.Length];
                    for (int i = 0; i < Environment.SkyBoxTexturesId.Length; i++)
                    {
                        skyTex[i] = Textures[Environment.SkyBoxTexturesId[i]];
                    }
                }

                removeUnusedAndUpdateChunksId(Textures, lst);

                if (skyTex != null)
                {
                    for (int i = 0; i < Environment.SkyBoxTexturesId.Length; i++)
                        Environment.SkyBoxTexturesId[i] = Textures.IndexOf(skyTex[i]);
                }
            });
            // Lightmaps are also referenced by index. Each object's lightmap ids are first pointed
            // at the kept lightmap and the lightmap objects are recorded; after the removal the
            // ids are recomputed from those objects with IndexOf.
            UpdateChunks(LightMaps, vimTable == null ? null : vimTable.LightMaps, delegate (List<KeyValuePair<int, int>> lst)
            {
                var map = new Dictionary<vib.scene.Object, List<LightMapTexture>>();
                foreach (var o in Objects)
                {
                    var maps = new List<LightMapTexture>();
                    foreach (var l in o.lightMaps)
                    {
                        foreach (var id in lst)
                            if (l.LightMapTextureId == id.Key)
                                l.LightMapTextureId = id.Value;
                        maps.Add(LightMaps[l.LightMapTextureId]);
                    }
                    if (lst.Count > 0)
                        map.Add(o, maps);
                }

                removeUnusedAndUpdateChunksId(LightMaps, lst);

                foreach (var o in Objects)
                {
                    List<LightMapTexture> maps;
                    if (map.TryGetValue(o, out maps))
                    {
                        var i = 0;
                        foreach (var l in o.lightMaps)
                            l.LightMapTextureId = LightMaps.IndexOf(maps[i++]);
                    }
                }
            });
            // collect materialsters
            UpdateChunks(Materials, vimTable == null ? null : vimTable.Materials, delegate (List<KeyValuePair<int, int>> lst)
            {
                // Mesh surfaces hold material references, so any surface using a duplicate
                // material is switched to the kept instance in Materials.
                foreach (var id in lst)
                {
                    foreach (var mesh in Meshes)
                    {
                        foreach (var lod in mesh.Lods)
                        {
                            foreach (var surf in lod.Surfaces)
                            {
                                if (surf.Material.Id == id.Key)
                                    surf.Material = Materials[id.Value];
                            }
                        }
                    }
                }

                removeUnusedAndUpdateChunksId(Materials, lst);
            });

            // Objects hold mesh references; objects without a mesh are left alone.
            UpdateChunks(Meshes, vimTable == null ? null : vimTable.Meshes, delegate (List<KeyValuePair<int, int>> lst)
            {
                foreach (var id in lst)
                {
                    foreach (var o in Objects)
                        if (o.Mesh != null && o.Mesh.Id == id.Key)
                            o.Mesh = Meshes[id.Value];
                }

                removeUnusedAndUpdateChunksId(Meshes, lst);
            });
            UpdateChunks(Objects, vimTable == null ? null : vimTable.Objects, delegate (List<KeyValuePair<int, int>> lst)
            {
                // Lights refer to an object by its index in objCount. The object is captured
                // before the removal and its new index is restored afterwards. A light whose
                // objCount lies outside Objects keeps its value unchanged.
                var map = new Dictionary<Light, vib.scene.Object>();
                foreach (var l in Lights)
                {
                    if (l.objCount < Objects.Count)
                        map.Add(l, Objects[l.objCount]);
                }

                removeUnusedAndUpdateChunksId(Objects, lst);

                foreach (var l in Lights)
                {
                    vib.scene.Object o;
                    if (map.TryGetValue(l, out o))
                        l.objCount = Objects.IndexOf(o);
                }
            });

            // Nothing refers to lights, so only their duplicates are dropped and their ids
            // renumbered.
            UpdateChunks(Lights, vimTable == null ? null : vimTable.Lights, delegate(List<KeyValuePair<int, int>> lst)
            {
                removeUnusedAndUpdateChunksId(Lights, lst);
            });
        }

        /// <summary>
        /// Resets every chunk Id to its position in its list, without hashing or removing anything.
        /// </summary>
        internal void FixChunksId()
        {
            UpdateChunkId(Textures);
            UpdateChunkId(LightMaps);
            UpdateChunkId(Materials);
            UpdateChunkId(Meshes);
            UpdateChunkId(Objects);
            UpdateChunkId(Lights);
        }

        /// <summary>
        /// Gives each chunk a hash and registers it in chunksHashMap. A chunk whose hash is already
        /// registered is a duplicate and yields the pair (its Id, the registered chunk's Id).
        /// updateDepends runs once with all pairs, and only when there is at least one. Because
        /// chunksHashMap persists between calls, a chunk can match one registered by an earlier
        /// call.
        /// </summary>
        void UpdateChunks<T>(ICollection<T> chunks, string[] chunksHashes, Action<List<KeyValuePair<int, int>>> updateDepends) where T : Chunk
        {
            //If list is from server mean chunk was changed or added.
            if (chunksHashes != null && chunksHashes.Length != chunks.Count)
                throw new NeedCommitException(string.Format("{0} : chunksHashes.Length({1}) != chunks.Count({2})", typeof(T).Name, chunksHashes.Length, chunks.Count));

            List<KeyValuePair<int, int>> dependencys = null;

            int i = 0;
            Chunk prev;
            foreach (var chunk in chunks) //i for chunksHashes
            {
                var ok = false;
                if (chunksHashes != null)
                    ok = Extensions.tryParse(chunksHashes[i++], out chunk.Hash);
                if (!ok)
                    chunk.Hash = Extensions.getHash(chunk.Data);

                if (chunksHashMap.TryGetValue(chunk.Hash, out prev))
                {
                    //The same chunks will differ at least 'Id' parameter
                    var curr_id = chunk as ISceneElement;
                    if (curr_id != null)
                    {
                        if (dependencys == null)
                            dependencys = new List<KeyValuePair<int, int>>();
                        dependencys.Add(new KeyValuePair<int, int>(curr_id.Id, (prev as ISceneElement).Id));
                    }
                }
                else
                    chunksHashMap.Add(chunk.Hash, chunk);
            }

            if (dependencys != null)
                updateDepends(dependencys);
        }

        void UpdateChunkId<T>(IEnumerable<T> chunks) where T : Chunk
        {
            var i = 0;
            foreach (var ch in chunks)
            {
                var chId = ch as ISceneElement;
                if (chId != null)
                {
                    chId.Id = i;
                }
                i++;
            }

        }

        /// <summary>
        /// Fills a texture from count bytes of stream starting at pos; a count of -1 means the
        /// whole stream. With HierStream file streams, the raw data is a HierStream over that
        /// region, and currentTexElementsStream is shared across the calls of one loop. Otherwise
        /// the region is decompressed, directly when it covers the whole stream, or from a
        /// temporary MemoryStream copy when it is only part of it.
        /// </summary>
        private static void readTexFrom(Texture tex, Stream stream, NameValueCollection metadata, ref HierStream currentTexElementsStream
            , byte[] tmp_buffer, string groupMasterKey = null, int pos = 0, int count = -1, ChunkedMemoryStream tmpDecompStream = null)
        {
            if (count == -1)
                count = (int)stream.Length;
            if (HierStream.IsUseFileStream)
                tex.RawData = HierStream.Create(stream, ref currentTexElementsStream, groupMasterKey, pos, count, tmp_buffer);
            else
            {
                if (pos == 0 && count == stream.Length)
                    tex.RawData = Utils.DecompressChunked(stream, tmp_buffer, tmpDecompStream);
                else
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        vib.Utils.Copy(stream, ms, pos, count, tmp_buffer);
                        tex.RawData = Utils.DecompressChunked(ms, tmp_buffer, tmpDecompStream);
                    }
                }

            }

            // FileName comes from the Name metadata for every texture; lightmaps also read their
            // Format.
            tex.FileName = S3Sample.GetMetadataValue(metadata, "Name", true, null);
            if(tex is LightMapTexture)
            {
                var ltex = tex as LightMapTexture;
                var val = S3Sample.tryGetMetadata(metadata, "Format");
                if(!int.TryParse(val, out ltex.Format))
                {
                    // An unparsable Format falls back to 3 and is logged instead of failing the
                    // load.
                    ltex.Format = 3;
                    Log.Write("Error parsing LightMap format");
                }
            }
        }

        /// <summary>
        /// Reads one texture stored under its decimal hash in the category into memory and fills
        /// tex from it. Id is set before the check, so it holds id even when false is returned.
        /// False comes back only when chunksSet is given and lacks the hash; the callers here pass
        /// null.
        /// </summary>
        static bool getTexture<T>(int id, ulong hash, HashSet<ulong> chunksSet, string category, T tex, byte[] tmp_buffer) where T : Texture
        {
            tex.Id = id;
            if (chunksSet != null && !chunksSet.Contains(hash))
                return false;
            using (MemoryStream stream = new MemoryStream())
            {
                var md = new NameValueCollection();
                S3Sample.ReadingAnObject(hash.ToString(System.Globalization.CultureInfo.InvariantCulture), stream, category, md, false);
                tex.Hash = hash;
                HierStream currentTexElementsStream = null;
                readTexFrom(tex, stream, md, ref currentTexElementsStream, tmp_buffer);
            }
            return true;
        }


        /// <summary>
        /// Builds the filter the project uses to decide which hashes to load for one category.
        /// Returns null when the category's inserted list exists and is empty, and the loaders then
        /// leave that list untouched. Otherwise it gathers the category's conflict map, maps each
        /// locally inserted chunk's id to its hash, and passes a predicate that reports whether a
        /// hash is already held as a T.
        /// </summary>
        ILoadFilter CreateLoadFilter<T>(string category) where T : Chunk
        {
            var inserted = Belbevik.GetInsertedChunks(categoryChanges, category);
            if (inserted != null && inserted.Count == 0)
                return null;
            var locallyInserted = Belbevik.GetInsertedChunks(categoryLocallyChanges, category);

            IDictionary<int, string> conflicts;
            lock (categoryConflictsLock)
            {
                if (categoryConflicts == null)
                    categoryConflicts = new Dictionary<string, IDictionary<int, string>>();
                if (!categoryConflicts.TryGetValue(category, out conflicts))
                {
                    conflicts = new Dictionary<int, string>(LitJson.IntComparer.Instance);
                    categoryConflicts.Add(category, conflicts);
                }
            }

            var processed = new Dictionary<int, ulong>(LitJson.IntComparer.Instance);
            if (locallyInserted != null)
            {
                Chunk ch;
                foreach (var hash in locallyInserted) //i for chunksHashes
                {
                    // A hash missing from chunksHashMap leaves ch null and is simply left out of
                    // processed.
                    chunksHashMap.TryGetValue(hash, out ch);
                    ISceneElement se = ch as ISceneElement;
                    if(se != null)
                        processed.Add(se.Id, hash);
                }
            }

            return project.GetLoadedFilter(hash => findChunk<T>(hash) != null, category, inserted, processed, conflicts);
        }

        /// <summary>
        /// Looks up a hash in the shared chunksHashMap and returns null when it is absent. Because
        /// the map spans all categories, a hash belonging to a chunk of another type throws
        /// SceneConflictException with typeMismatch.
        /// </summary>
        private T findChunk<T>(ulong otherChunk) where T : Chunk
        {
            Chunk other;
            if (chunksHashMap.TryGetValue(otherChunk, out other))
            {
                var conflict = other as T;
                if (conflict == null)
                    throw new SceneConflictException(otherChunk, "typeMismatch");

                return conflict;
            }
            return null;
        }

        /// <summary>
        /// Records a category's hashes as inserted. An empty or null list adds no entry, and the
        /// dictionary is created only on the first non-empty list, so it can stay null.
        /// </summary>
        private void addCat(string cat, string[] list)
        {
            if (list != null && list.Length > 0)
            {
                if (categoryChanges == null)
                    categoryChanges = new Dictionary<string, Changes>();

                categoryChanges.Add(cat, new Changes { inserted = new List<string>(list) });
            }
        }

        /// <summary>
        /// Replaces the inserted list only for categories that already have a non-null Changes
        /// entry. categoryChanges must already exist, and list must not be null.
        /// </summary>
        private void fillCats(string cat, string[] list)
        {
            Changes ch;
            if (categoryChanges.TryGetValue(cat, out ch))
            {
                if (ch != null)
                    ch.inserted = new List<string>(list);
            }
        }

        /// <summary>
        /// On the first load, every non-empty category list counts as inserted. When changes
        /// already exist and S3Sample.UseS3_DB is set, the lights, materials and objects entries
        /// get their full hash lists, while textures, lightmaps and meshes keep their earlier
        /// changes.
        /// </summary>
        private void createChanges(VimTable sc2)
        {
            if (categoryChanges == null)
            {
                addCat(LightMapsCategory, sc2.LightMaps);
                addCat(LightsCategory, sc2.Lights);
                addCat(MaterialsCategory, sc2.Materials);
                addCat(MeshesCategory, sc2.Meshes);
                addCat(ObjectsCategory, sc2.Objects);
                addCat(TexturesCategory, sc2.Textures);
            } else
            {
                if (S3Sample.UseS3_DB)
                {
                    fillCats(LightsCategory, sc2.Lights);
                    fillCats(MaterialsCategory, sc2.Materials);
                    fillCats(ObjectsCategory, sc2.Objects);
                }
            }
        }

        /// <summary>
        /// Loads the scene for a revision from its JSON hash table, setting the static revision and
        /// table before any chunk is read. Without async mode, categories load in this order:
        /// textures, lightmaps, materials (which resolve texture references at once), environment,
        /// meshes, objects (which resolve mesh references at once) and lights. Returns true when
        /// any category reported a change.
        /// </summary>
        internal bool LoadChunks(int revision, string new_json_scene, BelbevikProgressArgs progress, bool bCheck = true)
        {

            var sw = Stopwatch.StartNew();
            currentRevision = revision;
            var res = false;
            var scene = Belbevik.Deserialize<VimTable>(new_json_scene);
            createChanges(scene);

            currentVimTable = scene;

            //Check need synchro load chunks FROM S3
            var bAsync = S3Sample.UseAsync;
            if (!bAsync)
            {
                // The table's six arrays must not be null, because their lengths size the progress
                // shares.
                var ph = new ProgressHelper(progress, scene.Textures.Length, scene.LightMaps.Length, scene.Materials.Length, scene.Lights.Length, scene.Meshes.Length, scene.Objects.Length);

                Belbevik.SetWriteChunksAsId(false);

                float progressValue = 0.0f;
                // One 64 KiB scratch buffer is shared by the loaders, which works here because
                // they run one after another.
                byte[] tmp_buff = new byte[64 * 1024];
                LoadTextures(scene, ph, ref res, tmp_buff);
                // Each step sets the bar to the running sum of the shares so far; with the counts
                // from the ProgressHelper example, the bar is at 0.907 after textures.
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.tex));

                LoadLightmaps(scene, ph, ref res, tmp_buff);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.lm));

                LoadMaterials(scene, ph, ref res, false);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.mtrl));

                LoadEnvironment(scene, ref res);

                LoadMeshes(scene, ph, ref res, tmp_buff);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.mesh));

                LoadObjects(scene, ph, ref res, false);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.obj));

                LoadLights(scene, ph, ref res);

            }
            else
            {
                res = LoadChunksMultiThread(scene, progress, bCheck);
            }
            Log.Write("LoadChunks : {0} ms", sw.ElapsedMilliseconds);

            return res;
        }

        /// <summary>
        /// Returns null when the category's inserted list exists and is empty, meaning nothing
        /// needs writing. Otherwise returns the project's put filter for those inserted hashes.
        /// </summary>
        IFilter CreatePutFilter(string category)
        {
            var inserted = Belbevik.GetInsertedChunks(categoryChanges, category);
            if (inserted != null && inserted.Count == 0)
                return null;
            return project.GetPutFilter(category, inserted);
        }

        /// <summary>
        /// Stores every chunk category for a revision. An unparsable revisionStr leaves
        /// currentRevision at 0, since int.TryParse sets its output to 0 on failure. Progress
        /// shares come from the current list sizes, and in sequential mode the final SetValue(1.0f)
        /// makes the bar end full.
        /// </summary>
        internal void PutChunks(string revisionStr, BelbevikProgressArgs progress)
        {
            var sw = Stopwatch.StartNew();
            int.TryParse(revisionStr, out currentRevision);

            var ph = new ProgressHelper(progress, this.Textures.Count, this.LightMaps.Count, this.Materials.Count, this.Lights.Count, this.Meshes.Count, this.Objects.Count);

            bool bAsync = S3Sample.UseAsync;
            if (bAsync)
            {
                PutChunksMultiThread(ph);
            } else
            {
                float progressValue = 0.0f;

                PutTextures(ph);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.tex));

                PutLightmaps(ph);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.lm));

                PutMaterials(ph);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.mtrl));

                PutLights(ph);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.light));

                PutMeshes(ph);
                progress.SetValue(progressValue += ph.getStep(ProgressHelper.objType.mesh));

                PutObjects(ph);
                progress.SetValue(1.0f);
            }
            Log.Write("PutChunks : {0} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Rethrows e when it is not null; the rethrow replaces the exception's stack trace with
        /// this throw site.
        /// </summary>
        void CheckException(Exception e)
        {
            if (e != null)
                throw e;
        }

        /// <summary>
        /// Worker body for the mesh delegate. EndInvoke blocks until LoadMaterials finishes,
        /// rethrows any exception from it and writes its final changed flag into b. Meshes load
        /// afterwards, and the unresolved materials are returned so the caller can fix them once
        /// the textures are in.
        /// </summary>
        List<Material> AsyncLoadMesh(VimTable t, ProgressHelper ph, ref bool b, byte[] buf, LoadMaterialDelegate loadMat, IAsyncResult loadMatRes)
        {
            List<Material> materials = loadMat.EndInvoke(ref b, loadMatRes);

            LoadMeshes(t, ph, ref b, buf);

            return materials;
        }


        //Load objects in main thread
        List<Material> AsyncLoadObj(VimTable t, ProgressHelper ph, ref bool b, LoadMeshDelegate loadMeshes, IAsyncResult loadMeshesRes)
        {
            List<vib.scene.Object> objects = LoadObjects(t, ph, ref b, true);
            List<Material> materials = loadMeshes.EndInvoke(ref b, loadMeshesRes);

            foreach (var o in objects)
                o.Mesh = o.Mesh.Id != -1 ? this.Meshes[o.Mesh.Id] : null;

            LoadLights(t, ph, ref b);

            return materials;
        }

        /// <summary>
        /// These signatures match the loader methods so the loaders can run through BeginInvoke and
        /// EndInvoke. A ref argument is passed in by value at BeginInvoke, and its final value
        /// comes back through EndInvoke.
        /// </summary>
        delegate void LoadTexDelegate(VimTable t, ProgressHelper ph, ref bool b, byte[] buf);
        delegate List<Material> LoadMaterialDelegate(VimTable t, ProgressHelper ph, ref bool b, bool bAsync);
        delegate List<Material> LoadMeshDelegate(VimTable t, ProgressHelper ph, ref bool b, byte[] buf, LoadMaterialDelegate loadMat, IAsyncResult loadMatRes);
        delegate List<vib.scene.Material> LoadObjDelegate(VimTable t, ProgressHelper ph, ref bool b, LoadMeshDelegate loadMat, IAsyncResult loadMatRes);

        /// <summary>
        /// Runs the loaders concurrently. Textures, lightmaps and materials each start on a pool
        /// thread with their own 64 KiB buffer, and the mesh worker waits for materials before
        /// loading meshes. Meanwhile the calling thread loads the environment, objects and lights.
        /// References are then resolved in dependency order: object meshes after the mesh worker
        /// ends, material maps after textures end. The result ORs together the changed flags of all
        /// parts.
        /// </summary>
        internal bool LoadChunksMultiThread(VimTable sc2, BelbevikProgressArgs progress, bool bCheck = true)
        {
            var res = false;

            var ph = new ProgressHelper(progress, sc2.Textures.Length, sc2.LightMaps.Length, sc2.Materials.Length, sc2.Lights.Length, sc2.Meshes.Length, sc2.Objects.Length);

            Belbevik.SetWriteChunksAsId(false);

            //Load textures async by several threads
            LoadTexDelegate loadTextures = LoadTextures;
            // res is still false here, so each worker starts from false, and its own result comes
            // back only through EndInvoke.
            var loadTexRes = loadTextures.BeginInvoke(sc2, ph, ref res, new byte[64 * 1024], null, null);

            //Load lightmaps async by several threads
            LoadTexDelegate loadLightmaps = LoadLightmaps;
            var loadLightmapsRes = loadLightmaps.BeginInvoke(sc2, ph, ref res, new byte[64 * 1024], null, null);

            // load Materials async - need after textures loaded, because copy pointer in DiffuseMap ...
            LoadMaterialDelegate loadMaterials = LoadMaterials;
            // With bAsync set to true, LoadMaterials skips texture resolution and returns the
            // materials, because Textures may still be loading.
            var loadMatRes = loadMaterials.BeginInvoke(sc2, ph, ref res, true, null, null);

            LoadEnvironment(sc2, ref res);

            //Load meshes in new thread (not available with WWW)
            LoadMeshDelegate loadMeshes = AsyncLoadMesh;

            var loadMeshesRes = loadMeshes.BeginInvoke(sc2, ph, ref res, new byte[64 * 1024], loadMaterials, loadMatRes, null, null);

            //Load objects in main thread
            List<vib.scene.Object> objects = LoadObjects(sc2, ph, ref res, true);

            LoadLights(sc2, ph, ref res);

            var bThread = false;
            // bThread is reused for every EndInvoke, which overwrites it with that worker's flag
            // before it is ORed into res. EndInvoke also rethrows the worker's exception.
            List<Material> materials = loadMeshes.EndInvoke(ref bThread, loadMeshesRes);
            res |= bThread;

            // Each placeholder carries the mesh index as its Id; -1 means the object has no mesh.
            foreach (var o in objects)
            {
                if (o.Mesh != null)
                    o.Mesh = o.Mesh.Id != -1 ? this.Meshes[o.Mesh.Id] : null;
            }

            //Wait loading textures
            loadTextures.EndInvoke(ref bThread, loadTexRes);
            res |= bThread;

            // A non-null DiffuseMap is taken to mean that all three maps are placeholders, each
            // holding a texture index or -1 for none.
            if (materials != null)
            {
                foreach (var m in materials)
                {
                    if (m.DiffuseMap != null)
                    {
                        m.DiffuseMap = m.DiffuseMap.Id != -1 ? this.Textures[m.DiffuseMap.Id] : null;
                        m.SpecularMap = m.SpecularMap.Id != -1 ? this.Textures[m.SpecularMap.Id] : null;
                        m.NormalMap = m.NormalMap.Id != -1 ? this.Textures[m.NormalMap.Id] : null;
                    }
                }
            }

            //Wait LoadLightmaps
            loadLightmaps.EndInvoke(ref bThread, loadLightmapsRes);
            res |= bThread;

            return res;
        }
        /// <summary>
        /// Records how many chunks the filter loaded as an Update statistic for the category. With
        /// no filter, the category was skipped and nothing is recorded.
        /// </summary>
        void PostLoadChunks<T>(IList<T> chunks, string category, ref bool bChanged, ILoadFilter filter) where T : Chunk
        {
            if (filter != null)
            {
                AddStatisticEntry(category, filter.NumLoaded, 0, true);
            }
        }
        //Append only exist in DataBase hashs
        bool AddExisting<T>(ulong hash, int id, IList<T> chunks, ProgressHelper.Item ph1) where T : Chunk
        {
            // Reuses a chunk already held for this hash: its Id is set to the new position and it
            // is appended, so the same instance can change position between loads, and progress
            // advances for it. Returns false when the hash is not held; findChunk throws on a type
            // mismatch.
            var curr = findChunk<T>(hash);
            if (curr != null)
            {
                var se = curr as ISceneElement;
                if (se != null)
                    se.Id = id;
                chunks.Add(curr);
                ph1.IncrementProgress();
                return true;
            }
            return false;
        }

        void TryClear<T>(IList<T> chunks)
        {
            chunks.Clear();

        }

        /// <summary>
        /// Rebuilds Textures in the order of the table's hash list, with tex_i as the position.
        /// Each hash is reused from chunksHashMap, skipped by the filter, or fetched through filter
        /// callbacks: one reads a texture stored alone, one reads it from a region of a larger
        /// element, and one places it at position tex_i. A null filter leaves Textures as it was.
        /// </summary>
        void LoadTextures(VimTable sc2, ProgressHelper ph, ref bool bChanged, byte[] tmp_buffer = null)
        {
            var ph1 = ph.CreateFor(ProgressHelper.objType.tex);

            // Anonymous methods cannot capture a ref parameter, so a local copy collects the flag
            // and is written back at the end.
            var bChanged2 = bChanged;
            int tex_i = -1;
            var filter = CreateLoadFilter<Texture>(TexturesCategory);
            if (filter != null)
            {
                TryClear(Textures);
                using (var tmpDecompStream = new ChunkedMemoryStream())
                {
                    HierStream currentTexElementsStream = null;
                    foreach (string sid in sc2.Textures)
                    {
                        // The callbacks read tex_i when they run, so they depend on the filter
                        // calling them while this iteration is still current.
                        tex_i++;
                        ulong hash;
                        Extensions.tryParse(sid, out hash);
                        if (AddExisting(hash, tex_i, Textures, ph1))
                            continue;

                        if (!filter.IsSkip(hash))
                        {
                            filter.GetLoaded<Texture>(hash, delegate (Texture t)
                            {
                                if (!getTexture(tex_i, hash, null, TexturesCategory, t, tmp_buffer))
                                {
                                    t = getTexture(t.FileName);
                                    filter.SetChunk(hash, t);
                                }
                                // The hash is recomputed from the loaded data, so it reflects the
                                // content actually read.
                                t.Hash = Extensions.getHash(t.Data);
                            }, delegate (Texture i, Stream s, S3Sample.Element el)
                            {
                                // The element supplies a master key, an offset and a length; the
                                // texture is read from that slice, and its Id and hash are set
                                // afterwards.
                                readTexFrom(i, s, Extensions.toNameValueCollection(el.metadata), ref currentTexElementsStream, tmp_buffer, el.masterKey, el.offsetInMaster, el.length, tmpDecompStream);
                                i.Id = tex_i;
                                i.Hash = Extensions.getHash(i.Data);
                            }, null, delegate (Texture t)
                            {
                                bChanged2 = true;

                                // Fills the slot when it exists, otherwise appends. Because
                                // Textures was cleared and fills in order, tex_i usually equals
                                // Count, as with tex_i 3 while 3 textures are held, so the texture
                                // is appended.
                                if (tex_i < Textures.Count)
                                {
                                    Textures[tex_i] = t;
                                }
                                else
                                    Textures.Add(t);
                            }, null);
                        }

                        ph1.IncrementProgress();
                    }
                }
            }

            PostLoadChunks(Textures, TexturesCategory, ref bChanged2, filter);

            bChanged = bChanged2;
        }

        /// <summary>
        /// Uses the same scheme as LoadTextures. The read of a lightmap stored alone ignores
        /// getTexture's result, and readTexFrom also parses each lightmap's Format from metadata.
        /// </summary>
        void LoadLightmaps(VimTable sc2, ProgressHelper ph, ref bool bChanged, byte[] tmp_buf = null)
        {
            var filter = CreateLoadFilter<LightMapTexture>(LightMapsCategory);

            var ph1 = ph.CreateFor(ProgressHelper.objType.lm);

            int tex_i = -1;
            var bChanged2 = bChanged;

            if (filter != null)
            {
                TryClear(LightMaps);
                tex_i = -1;
                using (var tmpDecompStream = new ChunkedMemoryStream())
                {
                    HierStream currentTexElementsStream = null;
                    foreach (string sid in sc2.LightMaps)
                    {
                        tex_i++;
                        ulong hash;
                        Extensions.tryParse(sid, out hash);

                        if (AddExisting(hash, tex_i, LightMaps, ph1))
                            continue;

                        if (!filter.IsSkip(hash))
                        {
                            filter.GetLoaded<LightMapTexture>(hash, delegate (LightMapTexture t)
                            {
                                getTexture(tex_i, hash, null, LightMapsCategory, t, tmp_buf);
                                t.Hash = Extensions.getHash(t.Data);
                            }, delegate (LightMapTexture i, Stream s, S3Sample.Element el)
                            {
                                readTexFrom(i, s, Extensions.toNameValueCollection(el.metadata), ref currentTexElementsStream, tmp_buf, el.masterKey, el.offsetInMaster, el.length, tmpDecompStream);

                                i.Id = tex_i;
                                i.Hash = Extensions.getHash(i.Data);
                            }, null, delegate (LightMapTexture t)
                            {
                                bChanged2 = true;
                                if (tex_i < LightMaps.Count)
                                {
                                    LightMaps[tex_i] = t;
                                }
                                else
                                    LightMaps.Add(t);
                            }, null);
                        }
                        ph1.IncrementProgress();
                    }
                }
            }

            PostLoadChunks(LightMaps, LightMapsCategory, ref bChanged2, filter);

            bChanged = bChanged2;
        }

        /// <summary>
        /// Rebuilds Materials in hash-list order. In sequential mode, each loaded material's maps
        /// are resolved at once from placeholder ids against Textures, which requires textures to
        /// be loaded first. In async mode, materials are collected and returned for the caller to
        /// resolve. filter.Clean runs after the loop.
        /// </summary>
        List<Material> LoadMaterials(VimTable sc2, ProgressHelper ph, ref bool bChanged, bool bAsync)
        {
            {
                var bChanged2 = bChanged;
                var filter = CreateLoadFilter<Material>(MaterialsCategory);
                int tex_i = -1;
                var materials = new List<Material>();
                ulong hash;
                var ph1 = ph.CreateFor(ProgressHelper.objType.mtrl);

                if (filter != null)
                {
                    TryClear(Materials);
                    tex_i = -1;

                    foreach (string sid in sc2.Materials)
                    {
                        tex_i++;
                        Extensions.tryParse(sid, out hash);

                        if (AddExisting(hash, tex_i, Materials, ph1))
                            continue;

                        if (!filter.IsSkip(hash))
                        {
                            filter.GetLoaded<Material>(hash, null, null, null, delegate (Material m)
                            {
                                if (bAsync)
                                    materials.Add(m);
                                else
                                {
                                    if (m.DiffuseMap != null)
                                    {
                                        m.DiffuseMap = m.DiffuseMap.Id != -1 ? this.Textures[m.DiffuseMap.Id] : null;
                                        m.SpecularMap = m.SpecularMap.Id != -1 ? this.Textures[m.SpecularMap.Id] : null;
                                        m.NormalMap = m.NormalMap.Id != -1 ? this.Textures[m.NormalMap.Id] : null;
                                    }
                                }
                                // Materials are appended rather than placed at tex_i, so their
                                // positions follow the order in which the callback runs.
                                Materials.Add(m);
                            }, null);
                            // The changed flag is set for every hash the filter does not skip,
                            // whether or not the callback ran.
                            bChanged2 = true;
                        }
                        ph1.IncrementProgress();
                    }
                }

                PostLoadChunks(Materials, MaterialsCategory, ref bChanged2, filter);

                bChanged = bChanged2;

                if (filter != null)
                    filter.Clean();

                return materials;
            }
        }

        /// <summary>
        /// Decompresses a stored mesh and builds a Mesh from it. Without a scratch stream, a
        /// temporary decompressed stream is created and disposed after SetData. With a scratch
        /// stream, that shared stream is reused, so SetData must be done with its content before
        /// the next mesh overwrites it.
        /// </summary>
        Mesh createMesh(ChunkedMemoryStream compressedStream, byte[] tmp_buf, ChunkedMemoryStream tmpDecompressedStream)
        {
            var t = new Mesh();
            if (tmpDecompressedStream == null)
            {
                using (var dec_stream = Utils.Decompress2Stream(compressedStream, tmp_buf))
                {
                    t.SetData(dec_stream);
                }
            }
            else
            {
                Utils.Decompress2ChunkedStream(compressedStream, tmp_buf, tmpDecompressedStream);
                t.SetData(tmpDecompressedStream);

            }
            return t;
        }

        /// <summary>
        /// Rebuilds Meshes in hash-list order in one of two formats. For project version v1.01, the
        /// decompressed bytes go through the Parser, and the SceneBuilder's GeometryCache supplies
        /// the mesh; otherwise createMesh decodes the mesh and it is appended. tmpMeshStream and
        /// tmpDecompStream are reused for every mesh, and Mesh.CleanupInternalData runs after the
        /// loop.
        /// </summary>
        void LoadMeshes(VimTable sc2, ProgressHelper ph, ref bool bChanged, byte[] tmp_buf = null)
        {
            var bChanged2 = bChanged;
            int tex_i = -1;
            var filter = CreateLoadFilter<Mesh>(MeshesCategory);
            if (filter != null)
            {
                TryClear(Meshes);
                tex_i = -1;

                Parser parser = new Parser();
                Serializer.SceneBuilder sb = new Serializer.SceneBuilder(parser, this);

                using (var tmpMeshStream = new ChunkedMemoryStream())
                using (var tmpDecompStream = new ChunkedMemoryStream())
                {
                    HierStream currentElementsStream = null;

                    foreach (string sid in sc2.Meshes)
                    {

                        tex_i++;
                        ulong hash;
                        Extensions.tryParse(sid, out hash);

                        // A new Item is created per mesh, but each carries the whole mesh share
                        // and count, so the slices are the same as with a single Item.
                        var ph1 = ph.CreateFor(ProgressHelper.objType.mesh);

                        if (AddExisting(hash, tex_i, Meshes, ph1))
                            continue;

                        if (!filter.IsSkip(hash))
                        {
                            filter.GetLoaded<Mesh>(hash, delegate (Mesh m)
                            {
                                // Resets the position so the stored object overwrites the previous
                                // mesh's bytes from the start.
                                tmpMeshStream.Position = 0;
                                S3Sample.ReadingAnObject(hash.ToString(), tmpMeshStream, MeshesCategory, null);
                                Mesh newM;
                                if (project.Params.version == "v1.01")
                                {
                                    Utils.Decompress2ChunkedStream(tmpMeshStream, tmp_buf, tmpDecompStream);
                                    BinaryReader r = new BinaryReader(tmpDecompStream);
                                    parser.ParseMesh(r, -1);
                                    newM = sb.GeometryCache;
                                }
                                else
                                {
                                    newM = createMesh(tmpMeshStream, tmp_buf, tmpDecompStream);
                                    Meshes.Add(newM);
                                }
                                newM.Hash = Extensions.getHash(newM.Data);
                                filter.SetChunk(hash, newM);
                            }, delegate (Mesh m, Stream s, S3Sample.Element el)
                            {
                                // The slice is copied into memory unless meshes are read through
                                // HierStream file streams; v1.01 always needs the bytes in memory
                                // to parse them.
                                if (!HierStream.IsUseFileStream || project.Params.version == "v1.01")
                                {
                                    tmpMeshStream.Position = 0;
                                    vib.Utils.Copy(s, tmpMeshStream, el.offsetInMaster, el.length, tmp_buf);
                                    tmpMeshStream.Position = 0;
                                    // Truncates to this slice so bytes left over from a longer
                                    // previous mesh are not decompressed along with it.
                                    tmpMeshStream.SetLength(el.length);
                                }
                                Mesh newM;
                                if (project.Params.version == "v1.01")
                                {
                                    Utils.Decompress2ChunkedStream(tmpMeshStream, tmp_buf, tmpDecompStream);
                                    BinaryReader r = new BinaryReader(tmpDecompStream);
                                    parser.ParseMesh(r, -1);
                                    newM = sb.GeometryCache;
                                }
                                else
                                {
                                    if (HierStream.IsUseFileStream)
                                    {
                                        newM = new Mesh();
                                        // In file stream mode, the mesh data is a HierStream over
                                        // the element slice, sharing currentElementsStream across
                                        // the loop, rather than decompressed bytes.
                                        newM.SetData(HierStream.Create(s, ref currentElementsStream, el.masterKey, el.offsetInMaster, el.length, tmp_buf));
                                    }
                                    else
                                        newM = createMesh(tmpMeshStream, tmp_buf, tmpDecompStream);
                                    Meshes.Add(newM);
                                }
                                newM.Hash = Extensions.getHash(newM.Data);
                                // The recomputed hash is compared with the requested one only for
                                // meshes decoded in memory; a mismatch is logged and loading
                                // continues.
                                if (!HierStream.IsUseFileStream && newM.Hash != hash)
                                    Log.Write("hash mismatch");
                                filter.SetChunk(hash, newM);
                            }, delegate (Mesh m)
                            {
                                // A mesh handed over ready-made is appended as it is.
                                Meshes.Add(m);
                            }, delegate(Mesh m)
                            {
                                bChanged2 = true;
                            }, null);
                        }

                        ph1.IncrementProgress();
                    }
                    Mesh.CleanupInternalData();
                }
            }

            PostLoadChunks(Meshes, MeshesCategory, ref bChanged2, filter);

            bChanged = bChanged2;
        }

        /// <summary>
        /// Rebuilds Objects in hash-list order. In sequential mode, each object's mesh placeholder
        /// is resolved against Meshes at once, which requires meshes to be loaded first. In async
        /// mode, objects are returned unresolved so the caller can resolve them after the mesh
        /// worker ends. Objects are appended, so their positions follow callback order.
        /// </summary>
        List<vib.scene.Object> LoadObjects(VimTable sc2, ProgressHelper ph, ref bool bChanged, bool bAsync)
        {
            var filter = CreateLoadFilter<vib.scene.Object>(ObjectsCategory);
            int tex_i;
            var bChanged2 = bChanged;
            var objects = new List<vib.scene.Object>();
            if (filter != null)
            {
                TryClear(Objects);
                tex_i = -1;

                foreach (string sid in sc2.Objects)
                {
                    tex_i++;
                    ulong hash;
                    Extensions.tryParse(sid, out hash);

                    var ph1 = ph.CreateFor(ProgressHelper.objType.obj);

                    if (AddExisting(hash, tex_i, Objects, ph1))
                        continue;

                    if (!filter.IsSkip(hash))
                    {
                        filter.GetLoaded<vib.scene.Object>(hash, null, null, null, delegate(vib.scene.Object o)
                        {
                            if (bAsync)
                                objects.Add(o);
                            else
                            {
                                if (o.Mesh != null)
                                    o.Mesh = o.Mesh.Id != -1 ? this.Meshes[o.Mesh.Id] : null;
                            }
                            bChanged2 = true;
                            Objects.Add(o);
                        }, null);
                    }

                    ph1.IncrementProgress();
                }
            }

            PostLoadChunks(Objects, ObjectsCategory, ref bChanged2, filter);

            bChanged = bChanged2;
            if(filter != null)
                filter.Clean();

            return objects;
        }

        /// <summary>
        /// Rebuilds Lights in hash-list order, placing each light at its position or appending it.
        /// The Item is created only when a filter exists, since only the loop uses it.
        /// </summary>
        void LoadLights(VimTable sc2, ProgressHelper ph, ref bool bChanged)
        {
            var filter = CreateLoadFilter<Light>(LightsCategory);
            int tex_i;
            var bChanged2 = bChanged;
            if (filter != null)
            {
                TryClear(Lights);
                var ph1 = ph.CreateFor(ProgressHelper.objType.light);
                tex_i = -1;

                foreach (string sid in sc2.Lights)
                {
                    tex_i++;
                    ulong hash;
                    Extensions.tryParse(sid, out hash);
                    if (AddExisting(hash, tex_i, Lights, ph1))
                        continue;

                    if (!filter.IsSkip(hash))
                    {
                        filter.GetLoaded<Light>(hash, null, null, null, delegate (Light l)
                        {
                            bChanged2 = true;
                            if (tex_i < Lights.Count)
                            {
                                Lights[tex_i] = l;
                            }
                            else
                                Lights.Add(l);
                        }, null);
                    }
                    ph1.IncrementProgress();
                }
            }

            PostLoadChunks(Lights, LightsCategory, ref bChanged2, filter);

            bChanged = bChanged2;
        }

        /// <summary>
        /// Replaces Environment with the table's value and marks the scene changed when there is no
        /// Environment change entry at all, or when that entry lists inserted items. An entry whose
        /// inserted list is null or empty leaves Environment as it is.
        /// </summary>
        void LoadEnvironment(VimTable sc2, ref bool bChanged)
        {
            Changes ch = null;
            if (categoryChanges != null)
                categoryChanges.TryGetValue("Environment", out ch);

            if (ch == null || (ch.inserted != null && ch.inserted.Count > 0))
            {
                Changes chLoc = null;
                if (categoryLocallyChanges != null)
                    categoryLocallyChanges.TryGetValue("Environment", out chLoc);

                bChanged = true;
                Environment = sc2.Environment;
            }
        }

        /// <summary>
        /// Stores one category of chunks. With no put filter, the category share is added to
        /// progress and nothing is written. With S3Sample.UseWriteS3_DB set, the first chunk the
        /// filter does not skip triggers a single write of the whole collection as JSON under the
        /// current revision. Otherwise each unskipped chunk goes through a batch put, whose
        /// progress callback is scaled by the category share.
        /// </summary>
        void doPutChunks<T>(ProgressHelper ph, string category, ProgressHelper.objType progressType, ICollection<T> chunks) where T : Chunk
        {
            var filter = CreatePutFilter(category);
            if (filter == null)
            {
                ph.IncrementFor(progressType);
                return;
            }

            if (S3Sample.UseWriteS3_DB)
            {
                foreach (var ch in chunks)
                {
                    if (filter == null || !filter.IsSkip(ch.Hash))
                    {
                        // The whole collection is serialized, not only chunk ch, so one write
                        // covers every chunk and the loop stops.
                        var tmp = JsonMapper.ToJson(chunks);
                        BelbevikProject.writeString(tmp, CurrentRevisionStr, category);
                        break;
                    }
                }
            }
            else
            {
                var item = ph.CreateFor(progressType);
                using (var bw = S3Sample.DBClient.BatchPut(category, delegate(float step) { item.IncrementProgress(step); }))
                {
                    foreach (var i in chunks)
                        if (filter == null || !filter.IsSkip(i.Hash))
                            bw.PutChunk(i);
                }
            }


            if (filter != null)
                AddStatisticEntry(category, filter.NumProceeded, 0);
        }

        /// <summary>
        /// Uploads the textures the filter does not skip, each compressed from RawData and keyed by
        /// its decimal hash. The file name goes in metadata under NameBase64, made US-ASCII
        /// compatible. Progress advances for every texture, skipped or not, so the share is always
        /// used up.
        /// </summary>
        void PutTextures(ProgressHelper ph)
        {
            var filter = CreatePutFilter(TexturesCategory);
            if (filter == null)
            {
                ph.IncrementFor(ProgressHelper.objType.tex);
                return;
            }

            using (var bw = S3Sample.BatchWrite(TexturesCategory, maxBatchSize))
            {
                var item = ph.CreateFor(ProgressHelper.objType.tex);

                foreach (var tex in Textures)
                {
                    if (filter == null || !filter.IsSkip(tex.Hash))
                    {
                        using (var ms = Utils.Compress(tex.RawData))
                        {
                            bw.Add(tex.Hash.ToString(System.Globalization.CultureInfo.InvariantCulture), ms, TexturesCategory
                                , new string[] { "NameBase64", S3Sample.MakeUSASCIICompatible(tex.FileName) });
                        }
                    }
                    item.IncrementProgress();
                }

                if (filter != null)
                    AddStatisticEntry(TexturesCategory, filter.NumProceeded, 0);
            }
        }

        /// <summary>
        /// Works like PutTextures for lightmaps, writing Format as invariant-culture metadata so
        /// readTexFrom can parse it back.
        /// </summary>
        void PutLightmaps(ProgressHelper ph)
        {
            var filter = CreatePutFilter(LightMapsCategory);
            if (filter == null)
            {
                ph.IncrementFor(ProgressHelper.objType.lm);
                return;
            }

            using (var bw = S3Sample.BatchWrite(LightMapsCategory, maxBatchSize))
            {
                var item = ph.CreateFor(ProgressHelper.objType.lm);

                foreach (LightMapTexture tex in LightMaps)
                {
                    if (filter == null || !filter.IsSkip(tex.Hash))
                    {
                        using (var ms = Utils.Compress(tex.RawData))
                        {
                            bw.Add(tex.Hash.ToString(System.Globalization.CultureInfo.InvariantCulture), ms, LightMapsCategory
                                , new string[] { "Format", tex.Format.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                        }
                    }
                    item.IncrementProgress();
                }

                if (filter != null)
                    AddStatisticEntry(LightMapsCategory, filter.NumProceeded, 0);
            }
        }

        void PutMaterials(ProgressHelper ph)
        {
            doPutChunks(ph, MaterialsCategory, ProgressHelper.objType.mtrl, Materials);
        }

        void PutLights(ProgressHelper ph)
        {
            doPutChunks(ph, LightsCategory, ProgressHelper.objType.light, Lights);
        }

        /// <summary>
        /// 8 &lt;&lt; 20 is 8,388,608 bytes, the batch size limit passed to S3Sample.BatchWrite.
        /// </summary>
        const int maxBatchSize = 8 << 20;

        /// <summary>
        /// Splits meshes into skipped ones, which only advance progress, and ones to upload. Each
        /// mesh to upload is serialized with Serializer.Write, compressed and stored under its
        /// hash.
        /// </summary>
        void PutMeshes(ProgressHelper ph)
        {
            var filter = CreatePutFilter(MeshesCategory);
            if (filter == null)
            {
                ph.IncrementFor(ProgressHelper.objType.mesh);
                return;
            }

            using (var bw = S3Sample.BatchWrite(MeshesCategory, maxBatchSize))
            {
                var item = ph.CreateFor(ProgressHelper.objType.mesh);

                var li = new List<Mesh>();
                foreach (var i in Meshes)
                {
                    if (filter != null && filter.IsSkip(i.Hash))
                    {
                        item.IncrementProgress();
                    }
                    else
                        li.Add(i);
                }
                foreach (var mesh in li)
                {
                    using (var ms = new MemoryStream())
                    {
                        var w = new BinaryWriter(ms);
                        Serializer.Write(mesh, w);
                        // GetBuffer returns the whole backing array, which can be longer than the
                        // written data, so the length is passed along with it.
                        using (var compressed = Utils.Compress(ms.GetBuffer(), (int)ms.Length))
                        {
                            bw.Add(mesh.Hash.ToString(), compressed, MeshesCategory, null);
                        }

                        item.IncrementProgress();
                    }
                }

                if (filter != null)
                    AddStatisticEntry(MeshesCategory, filter.NumProceeded, 0);
            }
        }

        void PutObjects(ProgressHelper ph)
        {
            doPutChunks(ph, ObjectsCategory, ProgressHelper.objType.obj, Objects);
        }

        delegate void PutChunksDelegate(ProgressHelper ph);

        /// <summary>
        /// Starts textures, lightmaps, materials, lights and objects on pool threads, stores meshes
        /// on the calling thread, then waits for all five; EndInvoke rethrows any worker exception.
        /// All parts share ph, so they report to the same progress at the same time.
        /// </summary>
        void PutChunksMultiThread(ProgressHelper ph)
        {
            PutChunksDelegate putTex = PutTextures;
            var resTex = putTex.BeginInvoke(ph, null, null);

            PutChunksDelegate putLm = PutLightmaps;
            var resLm = putLm.BeginInvoke(ph, null, null);

            PutChunksDelegate putMtrl = PutMaterials;
            var resMat = putMtrl.BeginInvoke(ph, null, null);

            PutChunksDelegate putLight = PutLights;
            var resLights = putLight.BeginInvoke(ph, null, null);

            PutChunksDelegate putObj = PutObjects;
            var resObj = putObj.BeginInvoke(ph, null, null);

            PutMeshes(ph);

            putTex.EndInvoke(resTex);
            putLm.EndInvoke(resLm);
            putMtrl.EndInvoke(resMat);
            putLight.EndInvoke(resLights);
            putObj.EndInvoke(resObj);
        }

        /// <summary>
        /// The statistics key is "scene", then Update or Commit, then this instance's hash code; a
        /// load on an instance whose hash code is 12345 gives sceneUpdate_12345.
        /// </summary>
        private void AddStatisticEntry(string category, int nObjects, long size = 0, bool bLoad = false)
        {
            vim.Statistics.Instance.Add("scene" + (bLoad ? "Update" : "Commit") + "_" + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture), category, nObjects, size);
        }
    }
}
