/*
 * Caches decoded tile textures keyed by sheet guid plus tile id, so equal keys share one texture.
 * GetTexture stores a null placeholder while RevisionControl fetches the tile stream and queues
 * every callback that arrives in the meantime. FinishedLoadingTexture then hands the texture to
 * all of them and counts one use each. RemoveTileTextureFromCache drops one use and destroys the
 * texture at zero; a removal that comes before loading ends is parked in texturesForLateRemoval
 * and replayed once loading finishes. MemUsed is a running estimate at 4 bytes per pixel, shared
 * by all instances.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

public class TilesTextureCache : MonoBehaviour
{
    /// <summary>
    /// A null value means the texture is still loading.
    /// </summary>
    Dictionary<string, Texture> textureByID = new Dictionary<string, Texture>();
    Dictionary<string, List<System.Action<Texture>>> callbacksByID = new Dictionary<string, List<System.Action<Texture>>>();
    /// <summary>
    /// Uses per key; the texture is destroyed when this reaches zero in RemoveTileTextureFromCache.
    /// </summary>
    Dictionary<string, int> textureUsage = new Dictionary<string, int>();

    /// <summary>
    /// Keys whose removal was requested before the texture existed.
    /// </summary>
    List<string> texturesForLateRemoval = new List<string>();

    static long memUsage;
    private static readonly object memLock = new object();
    public static long MemUsed
    {
        get { return memUsage; }
        private set { memUsage = value; }
    }
    public Texture2D EmptyTexture2D;

    private bool debug = false;

    void Awake()
    {
        EmptyTexture2D = new Texture2D(1, 1, TextureFormat.RGB24, false);
        EmptyTexture2D.SetPixel(0, 0, Color.white);

        // Apply with makeNoLongerReadable set frees the CPU copy of the pixels, so this texture
        // cannot be read back.
        EmptyTexture2D.Apply(false, true);
    }

    /// <summary>
    /// Pending requests still complete later, but their callbacks find the key gone and discard the
    /// stream.
    /// </summary>
    public void ClearCache()
    {
        foreach (string id in textureByID.Keys)
        {
            Object.Destroy(textureByID[id]);
        }
        lock(memLock)
        {
            memUsage = 0;
        }

        textureByID.Clear();
        textureUsage.Clear();
        callbacksByID.Clear();
        texturesForLateRemoval.Clear();
    }

    void OnGUI()
    {
        // Overlay that shows cache counts; drawn only when debug is set.
        if (!debug) return;

        GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();
        {
            int c = 0;
            foreach (string id in textureUsage.Keys)
            {
                if (textureUsage[id] > 0) c++;
            }
            GUILayout.Label(" Textures used " + c);


            int c2 = 0;
            foreach (string id in textureByID.Keys)
            {
                if (textureByID[id] != null) c2++;
            }
            GUILayout.Label(" notNullTextures " + c2);
            GUILayout.Label(" texturesForLateRemovalCount " + texturesForLateRemoval.Count);
            GUILayout.Label(" callbacksByIDCount " + callbacksByID.Count);
        }
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndArea();
    }

    public IEnumerator GetTexture(TiledImage tiledImageDescriptor, string sheetGuid, string tileID, System.Action<Texture> callback)
    {
        // Callers must pass this same concatenation to RemoveTileTextureFromCache as its tileID.
        string key = sheetGuid + tileID;
        if (textureByID.ContainsKey(key))
        {
            if (textureByID[key] != null)
            {
                callback(textureByID[key]);
                UseTexture(key);
            }
            else
            {
                // Still loading: the callback waits in the list that FinishedLoadingTexture runs.
                callbacksByID[key].Add(callback);
            }
            yield break;
        }

        // The first requester's callback is added only when the stream arrives, so it is served
        // together with the queued ones.
        textureByID.Add(key, null);
        callbacksByID.Add(key, new List<System.Action<Texture>>());

        System.Action<Stream> requestSheetTileCallback = (stream) =>
                                                             {
                                                                 // The stream is disposed after handling; a C# using
                                                                 // block accepts null.
                                                                 using(stream)
                                                                 if (stream != null && stream.CanSeek)
                                                                 {
                                                                     // If ClearCache ran during the request, the key is
                                                                     // gone and the result is dropped.
                                                                     if (textureByID.ContainsKey(key) &&
                                                                         callbacksByID.ContainsKey(key))
                                                                     {
                                                                         stream.Position = 0;

                                                                         // The stream is copied in 16 KB chunks, because
                                                                         // LoadImage needs it as one byte array; LoadImage
                                                                         // then replaces the 2×2 size with the decoded size.
                                                                         byte[] buffer = new byte[16*1024];
                                                                         using (MemoryStream ms = new MemoryStream())
                                                                         {
                                                                             int read;
                                                                             while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                                                             {
                                                                                 ms.Write(buffer, 0, read);
                                                                             }
                                                                            Texture2D texture2D = new Texture2D(2, 2, TextureFormat.RGB24, false);
                                                                            texture2D.LoadImage(ms.ToArray());
                                                                            texture2D.filterMode = FilterMode.Trilinear;
                                                                            texture2D.wrapMode = TextureWrapMode.Clamp;
                                                                            texture2D.Apply(false, true);
                                                                            lock(memLock)
                                                                            {
                                                                                // Estimated at 4 bytes per pixel;
                                                                                // RemoveTileTextureFromCache subtracts the same
                                                                                // amount.
                                                                                memUsage += (texture2D.width * texture2D.height) * 4;
                                                                            }
                                                                            textureByID[key] = texture2D;
                                                                            callbacksByID[key].Add(callback);
                                                                            FinishedLoadingTexture(key);
                                                                         }
                                                                     }
                                                                 }
                                                                 else if (textureByID.ContainsKey(key) && textureByID[key] == null)
                                                                 {
                                                                     textureByID.Remove(key);
                                                                     callbacksByID.Remove(key);
                                                                     texturesForLateRemoval.Remove(key);
                                                                 }
                                                             };
        RevisionControl.RequestSheetTile(tiledImageDescriptor, tileID, requestSheetTileCallback);
        yield return null;
    }

    /// <summary>
    /// The keys passed here are the combined guid-and-tile keys, despite the parameter name.
    /// </summary>
    void UseTexture(string tileID)
    {
        if (textureUsage.ContainsKey(tileID))
        {
            textureUsage[tileID]++;
        }
        else
        {
            textureUsage.Add(tileID, 1);
        }
    }

    void UnUseTexture(string tileID)
    {
        if (textureUsage.ContainsKey(tileID))
        {
            textureUsage[tileID]--;
        }
    }

    void FinishedLoadingTexture(string tileID)
    {
        if (callbacksByID.ContainsKey(tileID))
        {
            // Each callback counts as one use, so the count equals the number of consumers served.
            foreach (System.Action<Texture> callback in callbacksByID[tileID])
            {
                callback(textureByID[tileID]);
                UseTexture(tileID);
            }
            callbacksByID.Remove(tileID);
            // A removal parked while loading runs now and releases one of the uses just counted.
            if (texturesForLateRemoval.Contains(tileID))
            {
                RemoveTileTextureFromCache(tileID);
                texturesForLateRemoval.Remove(tileID);
            }
        }
    }

    public void RemoveTileTextureFromCache(string tileID)
    {
        // Example: a texture served to two tiles has a count of 2; the first call leaves 1 and
        // keeps it, and the second reaches 0 and destroys it.
        if (textureByID.ContainsKey(tileID))
        {
            // A key with no remaining uses is left alone, so the count does not go below zero.
            if (textureUsage.ContainsKey(tileID) && textureUsage[tileID] <= 0)
            {
                return;
            }

            Texture tex = textureByID[tileID];
            // Still loading, or never handed out: the request is remembered for
            // FinishedLoadingTexture.
            if (tex == null || !textureUsage.ContainsKey(tileID))
            {
                if (!texturesForLateRemoval.Contains(tileID))
                {
                    texturesForLateRemoval.Add(tileID);
                }
                return;
            }
            UnUseTexture(tileID);
            if (textureUsage.ContainsKey(tileID) && textureUsage[tileID] > 0)
            {
                return;
            }

            int mem = (tex.width * tex.height) * 4;
            Destroy(tex);
            lock(memLock)
            {
                memUsage -= mem;
            }

            if (textureUsage.ContainsKey(tileID))
            {
                textureUsage.Remove(tileID);
            }
            textureByID.Remove(tileID);
        }
    }
}
