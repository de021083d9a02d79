/*
 * Runs the same fetch-and-parse flow inside a component that fills an iGUI panel. Setting
 * EcoScoreUrl downloads the JSON record and PareseURL turns it into a Description. UpdateUI then
 * copies its text and links into the labels and open-URL actions, and DownloadTexture decodes the
 * thumbnail into the picture. The eco and description links are kept only when they are absolute
 * http or https addresses. Update enables the holder element while Visible holds and disables it
 * once visibled is cleared.
 */
using UnityEngine;
using System.Collections;
using LitJson;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class EcoScoreDescription: MonoBehaviour
{
	class Description
	{
		public Texture texture;

		public string id = string.Empty;
		public string name = string.Empty;
		public string description = string.Empty;
		public string descriptionUrl = string.Empty;
		public string manufacturer = string.Empty;
		public string ecoURL = string.Empty;

		public string otherInfo = string.Empty;
		public string textureUrl = string.Empty;
	}

	private Description description;
	private bool visibled;

	public string EcoScoreUrl {
		set {
			if (!string.IsNullOrEmpty(value)) {
				if (description == null || value != description.id ) {
					StartCoroutine(ProcessEcoScoreUrl(value));
				}
			} else {
				description = null;
			}
		}
	}
	/// <summary>
	/// Resolved in Awake from the iGUIElement that RequireComponent guarantees on this object.
	/// </summary>
	iGUIElement holder;

	public iGUIImage picture;
	public iGUILabel ecoScoreName;
	public iGUILabel manufacturer;
	public iGUIOpenUrl2Action fullInfo;

	public iGUILabel descriptionText;
	public iGUIOpenUrl2Action fullDescription;

	public bool Visible {
		get { return visibled && description != null; }
		set { visibled = value; }
	}

	void Awake() {
		holder = GetComponent<iGUIElement>();
	}

	/// <summary>
	/// When visibled is set but no description has loaded yet, neither branch runs, so the holder
	/// keeps its current enabled state until the download finishes.
	/// </summary>
	void Update() {
		if (visibled && description != null) {
			holder.setEnabled(visibled);
		} else if (!visibled) {
			holder.setEnabled(false);
		}
	}

	/// <summary>
	/// Does nothing until a description has loaded, so the labels keep their previous text.
	/// </summary>
	private void UpdateUI() {
		if (description == null)
			return;
		ecoScoreName.label.text = description.name;
		manufacturer.label.text = description.manufacturer;
		descriptionText.label.text = description.description;
		fullInfo.url = description.ecoURL;
		fullDescription.url = description.descriptionUrl;
	}

	IEnumerator ProcessEcoScoreUrl(string url)
	{
		using (WWW www = new WWW(url)) {
			yield return www;
			if (!string.IsNullOrEmpty(www.error)) {
				DebugConsole.Log("Get URL error: {0} {1}",url,www.error);
				yield break;
			}
			
			try {
				// Replaces the description, starts the image fetch and refreshes the labels in
				// that order; the image arrives later and sets only the picture.
				description = PareseURL(www.text);
				StartCoroutine(DownloadTexture(description.textureUrl));
				UpdateUI();
			} catch (UnityException e) {
				description = null;

				DebugConsole.Log("Can't get url {0}. Exception: {1}",url,e.Message);
				yield break;
			}
		}
	}

	IEnumerator DownloadTexture(string url) {
		if (description == null || string.IsNullOrEmpty(url))
			yield break;


		using (WWW www = new WWW(url)) {
			yield return www;
			if (!string.IsNullOrEmpty(www.error)) {
				DebugConsole.Log("Get URL error: {0} {1}",url,www.error);
				yield break;
			}

			try {
				if (description != null) {
					// LoadImageIntoTexture replaces the size and pixels of this texture with those
					// of the downloaded image.
					Texture2D texture = new Texture2D(2,2);
					www.LoadImageIntoTexture(texture);
					description.texture = texture;
					picture.image = texture;
				}
			} catch (UnityException e) {
				DebugConsole.Log("Can't get url {0}. Exception: {1}",url,e.Message);
			}
		}
	}

	Description PareseURL(string data) {
		try {
			JsonData json = JsonMapper.ToObject(data);
			if (json == null || !json.IsObject )
				return null;

			Description desc = new Description();
			desc.id = StringProperty("id",json);
			desc.name = StringProperty("name",json);
			desc.manufacturer = StringProperty("manufacturer_name",json);
			desc.ecoURL = WebUrl(StringProperty("eco_url",json));
			desc.description = DescriptionAnalizer(StringProperty("description",json),out desc.descriptionUrl);
			desc.descriptionUrl = WebUrl(desc.descriptionUrl);
			desc.textureUrl = ThumbUrl(json);

			return desc;
			
		} catch (JsonException e) {
			DebugConsole.Log("Couldn't parse EcoScore Json: {0}\n\n Exception: {1}",data,e);
		}
		return null;
	}

	static string ThumbUrl(JsonData obj) {
		if (obj == null || !obj.IsObject) 
			return string.Empty;
		JsonData images = obj["images"];
		if (images == null || !images.IsArray || images.Count<1)
			return string.Empty;

		JsonData image = images[0];
		if (image == null || !image.IsObject)
			return string.Empty;
		string imageUrl = (string)image["thumb"];
		if (string.IsNullOrEmpty(imageUrl))
			return string.Empty;

		return imageUrl;
	}

	static string WebUrl(string value) {
		System.Uri uri;
		if (string.IsNullOrEmpty(value) || !System.Uri.TryCreate(value, System.UriKind.Absolute, out uri))
			return string.Empty;
		if (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps)
			return string.Empty;
		return value;
	}

	static string StringProperty(string name, JsonData obj) {
		if (string.IsNullOrEmpty(name) || obj == null )
			return string.Empty;
		JsonData val = obj[name];
		if (!val.IsString)
			return string.Empty;
		return (string)val;
	}

	/// <summary>
	/// Returns the text before the first "&lt;" and sets url to the first run that starts at "http"
	/// and ends at a double quote; the "&lt;" search starts at index 0, not after the link.
	/// </summary>
	static string DescriptionAnalizer(string value, out string url) {
		url = string.Empty;
		if (string.IsNullOrEmpty(value))
			return value;
		int idx =value.IndexOf("http");
		int endIdx = idx == -1 ? -1 : value.IndexOf('"',idx);
		if (endIdx == -1 || idx == -1)
			return value;
		url = value.Substring(idx, endIdx - idx);
		idx = value.IndexOf("<");
		if (idx == -1 )
			return value;
		return value.Substring(0, idx);
	}
}
