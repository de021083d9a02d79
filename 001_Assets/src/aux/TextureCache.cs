/*
 * Keeps one texture per id in a static map, each with a use count. Add decodes the bytes once per
 * id. Use and UnUse raise and lower the count, and the last UnUse destroys the texture and drops
 * its entry. Request reads a file or downloads an address on a pool thread, then, through
 * UnityDispatcher on the main thread, adds the texture and answers with it counted as used. The
 * iGUIImage helpers change what an image shows and keep the counts in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using iGUI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace aux
{
	/// <summary>
	/// The textures of images (previews, avatars, attachments) by their id (a path or an address): added from
	/// their bytes or downloaded once, counted while used, destroyed when no longer used or removed.
	/// </summary>
	public static class TextureCache
	{
		/// <summary>
		/// uses starts at 0 on Add and only Use raises it, so a texture that is added but never
		/// used stays until Remove or OnAppQuit.
		/// </summary>
		private sealed class Entry
		{
			public Texture2D texture;
			public int uses;
		}

		private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

		public static bool Contains(string id)
		{
			return id != null && entries.ContainsKey(id);
		}

		/// <summary>Decodes the image bytes into the texture kept for the id (replacing none already kept).</summary>
		public static Texture Add(string id, byte[] bytes, FilterMode filterMode, bool makeNoLongerReadable)
		{
			Entry entry;
			// For an id already kept, the kept texture is returned, the new bytes are ignored and
			// no use is added.
			if (entries.TryGetValue(id, out entry))
				return entry.texture;
			// LoadImage replaces the 2x2 size with the image's own size.
			var texture = new Texture2D(2, 2);
			if (!texture.LoadImage(bytes, makeNoLongerReadable))
			{
				Object.Destroy(texture);
				Debug.LogWarning("TextureCache: not an image: " + id);
				return null;
			}
			texture.filterMode = filterMode;
			// The name holds the id, so UnUse, which receives only the texture, can remove the
			// entry by id.
			texture.name = id;
			entries[id] = new Entry { texture = texture };
			return texture;
		}

		/// <summary>The texture kept for the id, counted as used once more; null when none is kept.</summary>
		public static Texture Use(string id)
		{
			Entry entry;
			if (id == null || !entries.TryGetValue(id, out entry))
				return null;
			entry.uses++;
			return entry.texture;
		}

		public static void Use(Texture texture)
		{
			var entry = Find(texture);
			if (entry != null)
				entry.uses++;
		}

		/// <summary>One use of the texture fewer; a texture no longer used is destroyed.</summary>
		public static void UnUse(Texture texture)
		{
			var entry = Find(texture);
			// Example: after two uses, the first UnUse takes the count from 2 to 1 and keeps the
			// texture, and the second takes it to 0 and removes it. A texture that was never used
			// goes to -1 and is removed as well.
			if (entry == null || --entry.uses > 0)
				return;
			// Remove destroys the texture, so every holder of it must be done with it by now.
			Remove(entry.texture.name);
		}

		public static void Remove(string id)
		{
			Entry entry;
			if (id == null || !entries.TryGetValue(id, out entry))
				return;
			entries.Remove(id);
			Object.Destroy(entry.texture);
		}

		/// <summary>Shows the texture (or the default one) in the image, giving up the texture it showed.</summary>
		public static void RefreshGameObjectTexture(iGUIImage image, Texture texture, Texture defaultTexture = null)
		{
			if (image == null)
				return;
			// The old texture loses a use only when it is neither the new texture nor the default.
			// Showing the same texture again therefore leaves the counts unchanged, and the
			// default texture is never given up here.
			if (image.image != texture && image.image != defaultTexture)
				UnUse(image.image);
			image.image = texture != null ? texture : defaultTexture;
		}

		public static void UnuseTexture(iGUIImage image)
		{
			if (image == null || image.image == null)
				return;
			// The image is cleared afterwards, so a second call finds null and does nothing.
			UnUse(image.image);
			image.image = null;
		}

		/// <summary>Gets the image at the address (a file or a web address) and answers on the main thread.</summary>
		public static void Request(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture, byte[]> answer)
		{
			// This public form asks for bytes, so it always reads the source, even when a texture
			// is already kept for the address.
			Request(url, makeNoLongerReadable, filterMode, answer, true);
		}

		/// <summary>A kept texture answers at once only a caller that wants no bytes (the cache keeps none): the bytes
		/// are read again.</summary>
		private static void Request(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture, byte[]> answer, bool wantsBytes)
		{
			// Only callers that need no bytes are answered at once, synchronously, from the cache.
			if (!wantsBytes && Contains(url))
			{
				answer(Use(url), null);
				return;
			}
			// The read or download runs on a pool thread; textures are created only inside the
			// dispatched callback on the main thread.
			ThreadPool.QueueUserWorkItem(state =>
			{
				byte[] bytes = null;
				try
				{
					// An existing local file wins; anything else is handed to WebClient as an
					// address.
					if (File.Exists(url))
						bytes = File.ReadAllBytes(url);
					else
						using (var client = new WebClient())
							bytes = client.DownloadData(url);
				}
				catch (Exception e)
				{
					// On failure the error is logged and bytes stays null, so the answer gets a
					// null texture and null bytes.
					Debug.LogWarning("TextureCache: cannot get " + url + ": " + e.Message);
				}
				UnityDispatcher.BeginInvoke(() =>
				{
					// Add returns the kept texture if the id is already present, or null if the
					// bytes are not an image; the answer then gets a null texture but still
					// receives the bytes.
					var texture = bytes != null ? Add(url, bytes, filterMode, makeNoLongerReadable) : null;
					// The hand-over counts as a use, so each texture passed to answer has to be
					// given up later with UnUse.
					answer(texture != null ? Use(url) : null, bytes);
				});
			});
		}

		public static void Request(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture> answer)
		{
			Request(url, makeNoLongerReadable, filterMode, (texture, bytes) => answer(texture), false);
		}

		public static void Request(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<byte[]> answer)
		{
			// Only the bytes are wanted here, so the texture's use is given up at once; UnUse
			// ignores a null texture.
			Request(url, makeNoLongerReadable, filterMode, (texture, bytes) => { UnUse(texture); answer(bytes); }, true);
		}

		/// <summary>The bytes the kept textures take (4 a pixel).</summary>
		public static long MemoryUsage()
		{
			// Example: a 1920x1080 texture counts 2,073,600 pixels times 4, which is 8,294,400
			// bytes. The long cast keeps large products from overflowing int.
			return entries.Values.Sum(e => (long)e.texture.width * e.texture.height * 4);
		}

		public static void OnAppQuit()
		{
			// Every texture is destroyed, whatever its use count.
			foreach (var entry in entries.Values)
				Object.Destroy(entry.texture);
			entries.Clear();
		}

		private static Entry Find(Texture texture)
		{
			if (texture == null)
				return null;
			// The lookup is a linear search over all entries, comparing textures.
			return entries.Values.FirstOrDefault(e => e.texture == texture);
		}
	}
}
