/*
 * Manages a thumbnail picture on a form: its choose and clear buttons, the chosen file path and
 * the preview image. Initialize must run first to wire the buttons and to refresh the thumbnail
 * whenever ThumbnailFilePath changes. Choosing a file goes through a picker window, then checks
 * the extension and size before setting the path. Each change reloads the image through
 * ProjectHelper and replaces the previous sprite and texture.
 */
using aux;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public sealed class PictureThumbnail
{
	public event Action<string> OnThumbnailFilePathWasChanged;

	#region Serializable Fields

	[SerializeField]
	private Image loadedSmallImg;

	[SerializeField]
	private Button chooseImgBtn;
	[SerializeField]
	private Button clearBtn;

	#endregion Serializable Fields

	#region Invokable Methods

	public void Initialize()
	{
		chooseImgBtn.onClick.AddListener(BrowseButtonWasClickedHandler);

		clearBtn.onClick.AddListener(HandleOnClearClick);

		// After this subscription, every change to ThumbnailFilePath redraws the clear button and
		// reloads the image.
		OnThumbnailFilePathWasChanged += (path) =>
		{
			Refresh();
		};
	}
	public void Refresh()
	{
		clearBtn.interactable = !string.IsNullOrEmpty(ThumbnailFilePath);

		RefreshImage(ThumbnailFilePath);
	}

	private void RefreshImage(string previewUrl)
	{
		// A non-empty path is loaded asynchronously with point filtering; an empty one goes
		// straight to OnTextureLoaded(null), which hides the image.
		if (!string.IsNullOrEmpty(previewUrl))
		{
			ProjectHelper.RequestToDownloadImage(previewUrl, true, FilterMode.Point, OnTextureLoaded);
		}
		else
		{
			OnTextureLoaded(null);
		}
	}

	private string _thumbnailFilePath;

	public string ThumbnailFilePath
	{
		get
		{
			return _thumbnailFilePath;
		}
		set
		{
			// Compares case-insensitively, so changing "A.PNG" to "a.png" neither stores nor
			// reloads anything.
			if (string.Compare(_thumbnailFilePath, value, true) == 0)
			{
				return;
			}

			_thumbnailFilePath = value;

			if (OnThumbnailFilePathWasChanged != null)
			{
				OnThumbnailFilePathWasChanged(_thumbnailFilePath);
			}
		}
	}

	#endregion Invokable Methods

	#region Event Handlers

	private void HandleOnClearClick()
	{
		Unload(loadedSmallImg);
		ThumbnailFilePath = string.Empty;
	}

	private void BrowseButtonWasClickedHandler()
	{
		aux.Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE);
	}

	private void AddAttachment(bool result, string path)
	{
		if (!result || string.IsNullOrEmpty(path))
		{
			return;
		}

		// Lower-casing the whole path makes ".JPG" and ".Png" pass; only .jpg and .png are
		// accepted.
		string ext = path.ToLower();
		if (!ext.EndsWith(".jpg") && !ext.EndsWith(".png"))
		{
			Trace.Error(string.Format(UserText.WrongImageType, ext));
			return;
		}

		try
		{
			var bytes = File.ReadAllBytes(path);
			// Reads the whole file to measure it; an oversized file only shows a warning with the
			// limit in MiB (1048576 = 1024 × 1024, so 10485760 bytes reads as 10).
			if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
			{
				string msg = string.Format(UserText.AttachmentTextSizeIsLimited, amazon.lib.Web.MAX_UPLOAD_SIZE / 1048576.0f);
				Trace.Warning(msg);
				return;
			}

			ThumbnailFilePath = path;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
	}

	private void OnTextureLoaded(Texture t)
	{
		// A texture that is not a Texture2D becomes null here, so the image is only cleared.
		SetTexture(loadedSmallImg, t as Texture2D);
	}

	#endregion Event Handlers

	#region Unchangeable Methods

	/// <summary>
	/// UnUse reports whether the texture is still in use elsewhere; the texture is destroyed only
	/// when it is not, while the sprite is always destroyed and the image hidden.
	/// </summary>
	private static void Unload(Image img)
	{
		if (img.sprite != null)
		{
			var tex = img.sprite.texture;

			var used = tex.UnUse();

			if (!used)
			{
				UnityEngine.Object.Destroy(tex);
			}

			UnityEngine.Object.Destroy(img.sprite);
			img.sprite = null;
		}

		img.enabled = false;
	}

	private static void SetTexture(Image img, Texture2D texture)
	{
		Unload(img);

		if (texture != null)
		{
			// The sprite covers the whole texture from its corner, with a pivot at zero.
			var rect_ = new Rect { width = texture.width, height = texture.height };

			img.sprite = Sprite.Create(texture, rect_, Vector2.zero);

			img.enabled = true;
		}
	}

	#endregion Unchangeable Methods
}
