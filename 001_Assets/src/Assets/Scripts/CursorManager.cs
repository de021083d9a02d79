/*
 * Maps cursor kinds to configured textures and applies them through Unity's Cursor API. Callers
 * use the static SetCursor, which falls back to the default cursor when the pointer is outside the
 * screen and forwards to the singleton's SetCursor2. SetCursor2 skips repeated and unknown kinds,
 * then the private SetCursor turns texture and pivot into a hotspot. The Awake table must be
 * filled before the first request arrives.
 */
using System.Collections.Generic;
using UnityEngine;

//unityplayer resetCursor - new cursor, cursor should be setted every time pointer over unity view
//win32 player - it is ok..
public class CursorManager : MonoBehaviour
{
    public enum CURSOR
    {
        eNONE        = 0,
        eCAN_SELECT  = 1,
        eMOVE        = 2,
        eDRAG        = 3,
        eROTATE      = 4,
        eCREATING    = 5,
        eHAND        = 9,
        eHAND_HOLD   = 10
    }



    [SerializeField]
    private CursorArea.CursorData MarkupCanSelectCursor;
    [SerializeField]
    private CursorArea.CursorData MarkupMoveCursor;
    [SerializeField]
    private CursorArea.CursorData MarkupDragCursor;
    [SerializeField]
    private CursorArea.CursorData MarkupRotateCursor;
    [SerializeField]
    private CursorArea.CursorData MarkupCreatingCursor;
    [SerializeField]
    private CursorArea.CursorData SheetHandCursor;
    [SerializeField]
    private CursorArea.CursorData SheetHoldHandCursor;







    /// <summary>
    /// Starts as eNONE (value 0), so an initial request for eNONE is skipped until some other
    /// cursor has been set.
    /// </summary>
    private CURSOR lastCursor;

    private Dictionary<CURSOR, CursorArea.CursorData> cursors = new Dictionary<CURSOR, CursorArea.CursorData>();

    void Awake()
    {
        cursors[CURSOR.eNONE] = null; //always default cursor
        cursors[CURSOR.eCAN_SELECT] = MarkupCanSelectCursor;
        cursors[CURSOR.eDRAG] = MarkupDragCursor;
        cursors[CURSOR.eMOVE] = MarkupMoveCursor;
        cursors[CURSOR.eROTATE] = MarkupRotateCursor;
        cursors[CURSOR.eCREATING] = MarkupCreatingCursor;
        cursors[CURSOR.eHAND] = SheetHandCursor;
        cursors[CURSOR.eHAND_HOLD] = SheetHoldHandCursor;
    }

    public static void SetCursor(CURSOR cursor)
    {
        if (cursor == CURSOR.eNONE)
        {
            aux.Singleton<CursorManager>.Instance.SetCursor2(CURSOR.eNONE);
            return;
        }
        // Input.mousePosition has its origin at the bottom left, and y is flipped to top-left
        // before the screen test; for example, height 600 and y 100 give 500.
        Rect rc = new Rect(0, 0, Screen.width, Screen.height);
        Vector2 mp = Input.mousePosition;
        mp.y = Screen.height - mp.y;

        if (rc.Contains(mp))
        {
            aux.Singleton<CursorManager>.Instance.SetCursor2(cursor);
        }
        else
        {
            aux.Singleton<CursorManager>.Instance.SetCursor2(CURSOR.eNONE); // default
        }
    }

    public void SetCursor2(CURSOR cursor)
    {
        if (lastCursor != cursor)
        {
            // Kinds with no entry, such as a value cast from 6, are ignored and leave lastCursor
            // unchanged.
            if (cursors.ContainsKey(cursor))
            {
                lastCursor = cursor;
                SetCursor(cursors[cursor]);
            }
        }
    }

    private void SetCursor(CursorArea.CursorData data)
    {
        if(data != null && data.texture != null)
        {
            Texture2D tex = data.texture;

            // The hotspot is the pivot scaled by the texture size; for example, a 32x32 texture
            // with pivot (0.5, 0.5) gives (16, 16).
            Cursor.SetCursor(tex, new Vector2(tex.width * data.pivot.x, tex.height * data.pivot.y), CursorMode.Auto);
        }
        else
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }

}
