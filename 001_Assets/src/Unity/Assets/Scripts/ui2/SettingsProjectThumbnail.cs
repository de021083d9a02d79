/*
 * Shows a project thumbnail in one of three images: a default placeholder, the project's stored
 * thumbnail, or a picture the user chose from disk. Choosing a .jpg or .png under the upload limit
 * crops it to 213 by 166, shows it and stores its path in lastLoadedFile. That assignment raises
 * OnLastLoadedFileChanged, as does every reset to empty. SetTexture keeps only one of the two
 * loaded images visible and releases the old textures through Unload.
 */
using amazon.lib;
using aux;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using vib;
using vim;
using Vector2 = UnityEngine.Vector2;
using vitro;

public class SettingsProjectThumbnail : MonoBehaviour {
    [SerializeField] private Image defaultImg;
    [SerializeField] private Image loadedSmallImg;
    [SerializeField] private Image fileSystemImg;
    [SerializeField] private Button chooseImgBtn;

    /// <summary>
    /// Starts as an empty delegate, so the setter can invoke it without a null check.
    /// </summary>
    public Action OnLastLoadedFileChanged = () => { };

    string _lastLoadedFile;
    public string lastLoadedFile {
        get { return _lastLoadedFile; }
        private set {
            _lastLoadedFile = value;
            OnLastLoadedFileChanged();
        }
    }


    void Awake() {
        chooseImgBtn.onClick.AddListener(GetAttachment);
    }
    public void RefreshProjectPreview(Project project)
    {
        // Drops any pending picked file before showing the stored thumbnail.
        lastLoadedFile = string.Empty;
        vib.Project.Trumb tb = project.Prj4_GetTrumb();
        // Nothing is shown when the project has no stored thumbnail. Otherwise the image is built
        // asynchronously and lands in loadedSmallImg.
        if (tb != null)
        {
            aux.ProjectHelper.CreateImage(tb,
                true, new Action<UnityEngine.Texture>(OnTextureLoaded));
        }
    }

    public void Clear() {
        lastLoadedFile = string.Empty;
        Unload(loadedSmallImg); Unload(fileSystemImg);
        defaultImg.gameObject.SetActive(true);
        loadedSmallImg.gameObject.SetActive(false);
        fileSystemImg.gameObject.SetActive(false);
    }

    void GetAttachment() {
        Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment,
        AttachPictureWindow.FilterMode.PICTURE);
    }

    private void AddAttachment(bool result, string path) {
        // Cancelled dialogs, empty paths and other extensions are ignored. Read or decode errors
        // are logged rather than thrown.
        if (result == false) { return; }
        if (string.IsNullOrEmpty(path)) { return; }
        var lowpath = path.ToLower();
        if (lowpath.EndsWith(".jpg") || lowpath.EndsWith(".png")) {
            try {
                AddPicture(path);
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }
    }

    private void AddPicture(string path) {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length > Web.MAX_UPLOAD_SIZE) {

            ChatMessageController.ShowAttachmentTooLargeMsg();
            return;
        }

        // LoadImage replaces the 2x2 size with the image's own size.
        var texture = new Texture2D(2, 2);
        texture.LoadImage(bytes);
        var croppedTexture = TextureHelper.CropAndResize(texture, 213, 166);
        // The full-size source is destroyed only when cropping produced a separate texture.
        if (object.ReferenceEquals(texture, croppedTexture) == false) { Destroy(texture); }
        SetTexture(fileSystemImg, croppedTexture);
        // Set after the picture is shown, so listeners see a path only for a displayed image.
        lastLoadedFile = path;
    }


    private void OnTextureLoaded(Texture t)
    { SetTexture(loadedSmallImg, t as Texture2D); }

    private void Unload(Image img)
    {
        if (img.sprite != null)
        {
            // UnUse reports whether the texture is still in use. Only an unused texture is
            // destroyed and its sprite cleared.
            var inUse = img.sprite.texture.UnUse();
            if (inUse == false)
            {
                UnityEngine.GameObject.Destroy(img.sprite.texture);
                img.sprite = null;
            }
        }
    }

    /// <summary> Texture gets owned by this class and will be destroyed when another one is loaded. Pass null to Unload texture </summary>
    private void SetTexture(Image img, Texture2D texture)
    {
        var otherImg = img == fileSystemImg ? loadedSmallImg : fileSystemImg;
        otherImg.gameObject.SetActive(false);
        bool imgEnabled = false;
        Unload(img);
        Unload(otherImg);


        if (texture != null)
        {
            var rect = new Rect();
            rect.width = texture.width;
            rect.height = texture.height;
            // The sprite spans the whole texture, with its pivot at the bottom-left corner.
            img.sprite = Sprite.Create(texture, rect, Vector2.zero);
            imgEnabled = true;
        }
        img.gameObject.SetActive(imgEnabled);
        defaultImg.gameObject.SetActive(!imgEnabled);
    }
}
