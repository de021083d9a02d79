/*
 * Shows the header of a chat entry: the author's avatar, name and time. Refresh looks up the
 * reporter. When the reporter is known, it requests the avatar image, and SetPreview applies it
 * through the texture cache with defaultTexture as a fallback. The name and time labels come from
 * Markers2 in every case. OnDestroy releases the avatar's cached texture.
 */
using iGUI;
using UnityEngine;
using static vim.Marker;

public class MarkerChatTopField : MonoBehaviour, IGotBackground
{
    [SerializeField]
    private iGUIImage avatar;
    [SerializeField]
    private iGUIElement avatarMask;
    [SerializeField]
    private iGUILabel labelWho;
    [SerializeField]
    private iGUILabel labelTime;
    [SerializeField]
    private Texture defaultTexture;

    public void Refresh(Comment comment)
    {
        // Both checks only log a warning and do not return.
        if (comment == null)
        {
            Debug.LogWarning("comment == null");
        }

        if (comment.Reporter == null)
        {
            Debug.LogWarning("Reporter == null");
        }

        var reporter = aux.Singleton<services.AccountController>.Instance.FindUser(comment.Reporter);
        // An unknown reporter gets no avatar request, so the avatar keeps whatever texture it
        // already shows.
        if (reporter != null)
        {
            aux.ProjectHelper.RequestToDownloadImage(reporter.AvatarUrl, true, FilterMode.Point, SetPreview);
        }

        labelWho.label.text = aux.Singleton<Markers2>.Instance.GetUserName(comment.Reporter);
        labelTime.label.text = aux.Singleton<Markers2>.Instance.GetCommentDateString(comment.Created);
    }

    public void SetBackground(Color color)
    {
        // Only the mask around the avatar takes the entry's background color.
        avatarMask.backgroundColor = color;
    }

    private void SetPreview(Texture texture)
    {
        aux.TextureCache.RefreshGameObjectTexture(avatar, texture, defaultTexture);
    }

    private void OnDestroy()
    {
        aux.TextureCache.UnuseTexture(avatar);
    }
}
