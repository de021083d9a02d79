/*
 * Keeps two lazily filled caches of where issue markers appear on sheets: per marker GUID, the
 * sheets it lands on with a 2D position, and per sheet UUID, the markers drawn there. Placement is
 * decided by projection through SheetsHelper or by the position stored on the marker. Callers get
 * the cached list objects themselves, which the document and marker update methods later edit in
 * place.
 */
using System.Collections.Generic;
using System.Linq;
using application.logic;
using aux;
using UnityEngine;
using static vib.Project;
using vim4;

/// <summary>
/// cache of issues UUIDs to this issue pos on sheet
/// </summary>
public class IssueSheetCache
{
    /// <summary>
    /// One placement of a marker: the UUID of the sheet document and the marker's position in that
    /// sheet's coordinates.
    /// </summary>
    public class Sheet
    {
        public string UUID;
        public Vector2 pos;

        public Sheet(string UUID, Vector2 pos)
        {
            this.UUID = UUID;
            this.pos = pos;
        }
    }
    /// <summary>
    /// Marker GUID to its placements; an empty list is cached too and means the marker was checked
    /// and lies on no sheet.
    /// </summary>
    Dictionary<System.Guid, List<Sheet>> marker2Sheets = new Dictionary<System.Guid, List<Sheet>>();

    /// <summary>
    /// Sheet UUID to the markers shown on it with their sheet positions; entries exist only for
    /// sheets already asked for through GetSheetMarkers.
    /// </summary>
    Dictionary<string, List<SheetMarkers.MarkerCreateData>> sheet2Markers = new Dictionary<string, List<SheetMarkers.MarkerCreateData>>();

    public void Clear()
    {
        marker2Sheets.Clear();
        sheet2Markers.Clear();
    }

    /// <summary>
    /// Computed once per marker, then served from the cache. With no sheets loaded, or a missing
    /// sheet document, a fresh empty list is returned uncached, so the next call tries again.
    /// </summary>
    public List<Sheet> GetMarkerSheets(vim.Marker marker)
    {
        List<vib.Project.Sheet> sheets = SheetsHelper.GetSheets();
        if (sheets == null)
        {
            return new List<Sheet>();
        }
        
        if (!marker2Sheets.ContainsKey(marker.GUID))
        {
            if (IsSheetMarker(marker))
            {
                vib.Project.Sheet sheetDOc = SheetsHelper.GetSheetDoc(marker.sheet);
                if (sheetDOc == null)
                {
                    return new List<Sheet>();
                }

                // A marker bound to a viewport (non-empty PortId) on a sheet with visual data is
                // placed by projecting its camera position through that viewport; a missing
                // viewport or failed projection caches an empty list.
                if (sheetDOc.sheet != null && IsBound2Scene(marker.sheet))
                {
                    vim.SSheet sheet = sheetDOc.sheet;
                    vim.SViewPort activeViewPort = sheet.viewPorts.Find(p => p.Id == marker.sheet.PortId);
                    Vector2 pos;
                    if (activeViewPort != null && SheetsHelper.TransformScenePosition2Sheet(sheetDOc, marker.Camera.Position.ToV3(), out pos, activeViewPort))
                    {
                        marker2Sheets[marker.GUID] = new List<Sheet>() { new Sheet(sheetDOc.UUID, pos) };
                        return marker2Sheets[marker.GUID];
                    }
                    else
                    {
                        marker2Sheets[marker.GUID] = new List<Sheet>();
                        return marker2Sheets[marker.GUID];
                    }
                }
                else
                {
                    // Unbound markers, or sheets without visual data, use the position stored on
                    // the marker itself.
                    Vector2 pos = marker.sheet.ViewMarker.ToV2();
                    marker2Sheets[marker.GUID] = new List<Sheet>() { new Sheet(sheetDOc.UUID, pos) };
                    return marker2Sheets[marker.GUID];
                }
            }
            else if (marker.Camera != null)
            {
                // Scene markers with a camera land on every sheet their camera position projects
                // onto.
                marker2Sheets[marker.GUID] = ProjectMarkerOnSheets(marker, sheets);
                return marker2Sheets[marker.GUID];
            }
            else
            {
                marker2Sheets[marker.GUID] = new List<Sheet>();
                return marker2Sheets[marker.GUID];
            }
        }
        return marker2Sheets[marker.GUID];
    }

    /// <summary>
    /// Sheets without visual data are skipped and failed projections add nothing, so a marker off
    /// every sheet gets an empty list.
    /// </summary>
    private List<Sheet> ProjectMarkerOnSheets(vim.Marker marker, List<vib.Project.Sheet> sheets)
    {
        List<Sheet> positions = new List<Sheet>();
        if (marker.Camera == null)
        {
            return positions;
        }
        Vector3 posMarker = marker.Camera.Position.ToV3();
        foreach (vib.Project.Sheet sheet in sheets)
        {
            if (sheet.sheet == null)
            {
                continue;
            }

            
            Vector2 pos;
            if (SheetsHelper.TransformScenePosition2Sheet(sheet, posMarker, out pos))
            {
                positions.Add(new Sheet(sheet.UUID, pos));
            }
        }
        return positions;
    }

    /// <summary>
    /// Builds the sheet's list from the given markers on the first call only; later calls return
    /// the cached list and ignore the markers argument, so new markers go in through
    /// IncludeNewMarkerIntoSheetsCache.
    /// </summary>
    public List<SheetMarkers.MarkerCreateData> GetSheetMarkers(vib.Project.Sheet sheetDoc, List<MarkerComponent> markers)
    {
        if (!sheet2Markers.ContainsKey(sheetDoc.UUID))
        {
            List<SheetMarkers.MarkerCreateData> sheetMarkers = new List<SheetMarkers.MarkerCreateData>();
            foreach (MarkerComponent marker in markers)
            {
                Vector2 pos;
                if (BelongsToThisSheet(sheetDoc, marker.data, out pos))
                {
                    sheetMarkers.Add(new SheetMarkers.MarkerCreateData() { marker = marker, pos = pos });
                }
            }
            sheet2Markers[sheetDoc.UUID] = sheetMarkers;
        }
        return sheet2Markers[sheetDoc.UUID];
    }

    private bool IsBound2Scene(vim.Marker.Sheet sheetData)
    {
        if (sheetData == null)
        {
            return false;
        }
        return !string.IsNullOrEmpty(sheetData.PortId);
    }

    public static bool IsSheetMarker(vim.Marker data)
    {
        return data.sheet != null && !data.sheet.Is3d;
    }

    /// <summary>
    /// Sheet markers match when their UUID or Guid equals the document UUID; scene markers need a
    /// camera and sheet visual data and take the projected camera position.
    /// </summary>
    private bool BelongsToThisSheet(vib.Project.Sheet sheetDoc, vim.Marker vimMarker, out Vector2 pos)
    {
        pos = new Vector2();
        vim.SSheet sheetVisual = sheetDoc.sheet;
        if (IsSheetMarker(vimMarker))
        {
            //some sheets have empty uuid;
            bool belongs = false;
            if (!belongs && !string.IsNullOrEmpty(vimMarker.sheet.UUID) && sheetDoc.UUID == vimMarker.sheet.UUID)
            {
                belongs = true;
            }
            if (!belongs && !string.IsNullOrEmpty(vimMarker.sheet.Guid) && sheetDoc.UUID == vimMarker.sheet.Guid)
            {
                belongs = true;
            }

            if (belongs)
            {
                // A bound marker whose viewport projection fails is not on this sheet, even though
                // its ids matched.
                if (IsBound2Scene(vimMarker.sheet) && sheetVisual != null)
                {
                    vim.SViewPort viewPort = sheetVisual.viewPorts.Find(p => p.Id == vimMarker.sheet.PortId);
                    if (viewPort != null && SheetsHelper.TransformScenePosition2Sheet(sheetDoc, vimMarker.Camera.Position.ToV3(), out pos, viewPort))
                    {
                        return true;
                    }
                }
                else
                {
                    pos = vimMarker.sheet.ViewMarker.ToV2();
                    return true;
                }
            }
        }
        else if (vimMarker.Camera != null && sheetVisual != null &&
                    SheetsHelper.TransformScenePosition2Sheet(sheetDoc, vimMarker.Camera.Position.ToV3(), out pos))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Removing first drops the old placements for these UUIDs so AddDocuments recomputes them;
    /// without it the duplicate check in AddDocuments would keep stale positions.
    /// </summary>
    public void HandleDocumentsChanged(List<vib.Project.Sheet> docs)
    {
        RemoveDocuments(docs);
        AddDocuments(docs);
    }

    /// <summary>
    /// Only markers already in marker2Sheets get the new sheets here; uncached markers pick them up
    /// on their first GetMarkerSheets call, and sheet lists are built on the next GetSheetMarkers.
    /// </summary>
    public void AddDocuments(List<vib.Project.Sheet> docs)
    {
        if (!docs.Any())
        {
            return;
        }
        foreach (vib.Project.Sheet newDoc in docs)
        {
            foreach (System.Guid mrkGuid in marker2Sheets.Keys)
            {
                MarkerComponent comp = Singleton<Markers2>.Instance.markers.Find(comp0 => comp0.data.GUID == mrkGuid);
                if (comp == null)
                {
                    continue;
                }
                List<IssueSheetCache.Sheet> sheets = marker2Sheets[mrkGuid];
                // Skipping sheets already listed keeps a marker from getting two placements on one
                // sheet when a document is added twice.
                if (sheets != null && sheets.Exists(sh => sh.UUID == newDoc.UUID))
                {
                    continue;
                }

                Vector2 pos;
                if (BelongsToThisSheet(newDoc, comp.data, out pos) && sheets != null)
                {
                    sheets.Add(new IssueSheetCache.Sheet(newDoc.UUID, pos));
                }
            }
        }
    }

    /// <summary>
    /// Drops every trace of the given sheets: their placements in each marker's list and their
    /// whole marker list, which GetSheetMarkers rebuilds if asked again. Empty input returns at
    /// once.
    /// </summary>
    public void RemoveDocuments(List<vib.Project.Sheet> docs)
    {
        if (!docs.Any())
        {
            return;
        }
        foreach (List<IssueSheetCache.Sheet> sheets in marker2Sheets.Values)
        {
            if (sheets == null)
            {
                continue;
            }
            sheets.RemoveAll(sh => docs.Exists(removedDoc => removedDoc.UUID == sh.UUID));
        }

        foreach (vib.Project.Sheet removedDoc in docs)
        {
            sheet2Markers.Remove(removedDoc.UUID);
        }
    }

    /// <summary>
    /// Adds the marker to each sheet list already cached, skipping sheets that hold its GUID or
    /// whose document SheetsHelper no longer finds; its marker2Sheets entry is computed later, on
    /// demand.
    /// </summary>
    public void IncludeNewMarkerIntoSheetsCache(MarkerComponent comp)
    {
        foreach (string sheetUUID in sheet2Markers.Keys)
        {
            List<SheetMarkers.MarkerCreateData> markers = sheet2Markers[sheetUUID];
            if (markers.Exists(m => m.marker.data.GUID == comp.data.GUID))
            {
                continue;
            }
            vib.Project.Sheet sheet = SheetsHelper.GetSheetDocByUUID(sheetUUID);
            Vector2 pos;
            if (sheet != null && BelongsToThisSheet(sheet, comp.data, out pos))
            {
                markers.Add(new SheetMarkers.MarkerCreateData() { marker = comp, pos = pos });
            }
        }
    }

    /// <summary>
    /// The marker's placements tell which sheet lists hold it, so GetMarkerSheets may compute
    /// placements just to remove them; only the first matching entry per sheet goes.
    /// </summary>
    public void RemoveMarkersFromSheetsCache(List<MarkerComponent> comps)
    {
        foreach (MarkerComponent comp in comps)
        {
            List<Sheet> positions = GetMarkerSheets(comp.data);
            foreach (Sheet position in positions)
            {
                List<SheetMarkers.MarkerCreateData> markers;
                if (sheet2Markers.TryGetValue(position.UUID, out markers))
                {
                    int indx = markers.FindIndex(m => m.marker.data.GUID == comp.data.GUID);
                    if (indx >= 0)
                    {
                        markers.RemoveAt(indx);
                    }
                }
            }
            marker2Sheets.Remove(comp.data.GUID);
        }
    }
}
