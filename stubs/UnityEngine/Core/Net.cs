// Stand-in for the Unity engine (a host these machines lack): WWW really downloads (http/https on a worker thread,
// file:// and plain paths from disk); WWWForm builds the form body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		readonly object sync = new object();
		byte[] m_bytes; string m_error; volatile bool m_done; Dictionary<string, string> m_headers = new Dictionary<string, string>();
		long m_received, m_total;
		public string url { get; private set; }
		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, WWWForm form) : this(url, form != null ? form.data : null, form != null ? form.headers : null) { }
		public WWW(string url, byte[] postData) : this(url, postData, null) { }
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			var t = new Thread(() => Fetch(postData, headers)) { IsBackground = true, Name = "WWW " + url };
			t.Start();
		}
		void Fetch(byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				Uri u;
				if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.IsFile) { var path = u != null && u.IsFile ? u.LocalPath : url; m_bytes = File.ReadAllBytes(path); return; }
				var req = (HttpWebRequest)WebRequest.Create(u);
				req.Method = postData != null ? "POST" : "GET";
				if (headers != null) foreach (var h in headers) { if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) req.ContentType = h.Value; else req.Headers[h.Key] = h.Value; }
				if (postData != null) { if (req.ContentType == null) req.ContentType = "application/x-www-form-urlencoded"; using (var s = req.GetRequestStream()) s.Write(postData, 0, postData.Length); }
				HttpWebResponse resp;
				try { resp = (HttpWebResponse)req.GetResponse(); }
				catch (WebException we) when (we.Response is HttpWebResponse) { resp = (HttpWebResponse)we.Response; m_error = (int)resp.StatusCode + " " + resp.StatusDescription; }
				using (resp)
				{
					var hs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					foreach (string k in resp.Headers.AllKeys) hs[k.ToUpperInvariant()] = resp.Headers[k];
					hs["STATUS"] = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.StatusDescription;
					m_headers = hs; m_total = resp.ContentLength;
					var ms = new MemoryStream(); var buf = new byte[65536]; int n;
					using (var s = resp.GetResponseStream()) while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); Interlocked.Add(ref m_received, n); }
					m_bytes = ms.ToArray();
				}
			}
			catch (Exception e) { m_error = e.Message; m_bytes = new byte[0]; }
			finally { m_done = true; }
		}
		public override bool keepWaiting { get { return !m_done; } }
		public bool isDone { get { return m_done; } }
		public float progress { get { return m_done ? 1f : m_total > 0 ? (float)Interlocked.Read(ref m_received) / m_total : 0f; } }
		/// <summary>
		/// Reads 0 until the whole request finishes and then 1, unlike Unity, which tracks the
		/// upload as it is sent.
		/// </summary>
		public float uploadProgress { get { return m_done ? 1f : 0f; } }
		public int bytesDownloaded { get { return (int)Interlocked.Read(ref m_received); } }
		public string error { get { return m_done ? m_error : null; } }
		public byte[] bytes { get { return m_done ? m_bytes ?? new byte[0] : new byte[0]; } }
		public int size { get { return bytes.Length; } }
		public string text { get { return m_done ? Encoding.UTF8.GetString(bytes) : ""; } }
		public Dictionary<string, string> responseHeaders { get { return m_headers; } }
		public Texture2D texture { get { var t = new Texture2D(2, 2); if (m_done) t.LoadImage(bytes); return t; } }
		public Texture2D textureNonReadable { get { return texture; } }
		/// <summary>
		/// audioClip and assetBundle are always null here, where Unity builds a clip or bundle from
		/// the downloaded bytes.
		/// </summary>
		public AudioClip audioClip { get { return null; } }
		public MovieTexture movie { get { return new MovieTexture(); } }
		public AssetBundle assetBundle { get { return null; } }
		public void LoadImageIntoTexture(Texture2D tex) { if (m_done && tex != null) tex.LoadImage(bytes); }
		/// <summary>
		/// Does nothing, so the worker thread runs on to completion, whereas Unity's Dispose aborts
		/// the request.
		/// </summary>
		public void Dispose() { }
		public static string EscapeURL(string s) { return Uri.EscapeDataString(s ?? "").Replace("%20", "+"); }
		/// <summary>
		/// The encoding is ignored and UTF-8 is always used, unlike Unity, which escapes with the
		/// given encoding.
		/// </summary>
		public static string EscapeURL(string s, Encoding e) { return EscapeURL(s); }
		public static string UnEscapeURL(string s) { return Uri.UnescapeDataString((s ?? "").Replace("+", " ")); }
		public static string UnEscapeURL(string s, Encoding e) { return UnEscapeURL(s); }
		/// <summary>
		/// The version is ignored and nothing is cached, so each call downloads again, where Unity
		/// reuses a cached bundle of that version.
		/// </summary>
		public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }
	}

	public class AssetBundle : Object
	{
		public void Unload(bool unloadAllLoadedObjects) { }
		public Object LoadAsset(string name) { return null; }
		public T LoadAsset<T>(string name) where T : Object { return null; }
	}

	public sealed class WWWForm
	{
		readonly List<KeyValuePair<string, byte[]>> fields = new List<KeyValuePair<string, byte[]>>();
		readonly List<string> fileNames = new List<string>(), mimeTypes = new List<string>();
		readonly string boundary = "----UnityForm" + Guid.NewGuid().ToString("N");
		bool multipart;
		public void AddField(string fieldName, string value) { AddField(fieldName, value, Encoding.UTF8); }
		public void AddField(string fieldName, string value, Encoding e) { fields.Add(new KeyValuePair<string, byte[]>(fieldName, e.GetBytes(value ?? ""))); fileNames.Add(null); mimeTypes.Add(null); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
		public void AddBinaryData(string fieldName, byte[] contents) { AddBinaryData(fieldName, contents, null, null); }
		public void AddBinaryData(string fieldName, byte[] contents, string fileName) { AddBinaryData(fieldName, contents, fileName, null); }
		public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) { multipart = true; fields.Add(new KeyValuePair<string, byte[]>(fieldName, contents)); fileNames.Add(fileName ?? fieldName + ".dat"); mimeTypes.Add(mimeType ?? "application/octet-stream"); }
		public Dictionary<string, string> headers { get { return new Dictionary<string, string> { { "Content-Type", multipart ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded" } }; } }
		public byte[] data
		{
			get
			{
				var ms = new MemoryStream();
				Action<string> w = s => { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); };
				for (int i = 0; i < fields.Count; i++)
				{
					if (!multipart) { if (i > 0) w("&"); w(WWW.EscapeURL(fields[i].Key) + "=" + WWW.EscapeURL(Encoding.UTF8.GetString(fields[i].Value))); continue; }
					w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fields[i].Key + "\"" + (fileNames[i] != null ? "; filename=\"" + fileNames[i] + "\"\r\nContent-Type: " + mimeTypes[i] : "") + "\r\n\r\n");
					ms.Write(fields[i].Value, 0, fields[i].Value.Length); w("\r\n");
				}
				if (multipart) w("--" + boundary + "--\r\n");
				return ms.ToArray();
			}
		}
	}
}
