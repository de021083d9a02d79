/*
 * Converts between positions on a sheet and positions in the 3D scene through the sheet's
 * viewports. Each viewport's matrix is its crop box transform composed with the sheet document's
 * root transform. GetSheetMinMax gives the viewport's extent in that local frame, and GetPortRect
 * gives the viewport's place on the sheet as fractions of the outline. Sheet-to-scene finds the
 * viewport that contains the point, turns the point into viewport UV, then into local coordinates,
 * then into scene space; scene-to-sheet goes the other way, filtering and ranking candidate
 * viewports by distance. The remaining helpers look up sheets, viewports and tiles in the loaded
 * project.
 */
using System;
using vib;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
// using vim = vim_cs_cor.vim; (vim is the library's own namespace here)
using aux;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public static class SheetsHelper
{
    /// <summary>
    /// portUV is the point's 0..1 position inside the viewport rect, and viewDir is the negated
    /// second column of the viewport matrix.
    /// </summary>
    public class Transfrom2SceneData
    {
        public string portId;
        public Vector2 portUV;
        public Vector3 scenePos;
        public Vector3 viewDir;
    }

    public static bool TransformSheetPosition2Scene(vib.Project.Sheet sheetDoc, Vector2 pos, out Transfrom2SceneData data)
    {
        // data is allocated before any early return, so on failure callers get an empty object
        // rather than null.
        data = new Transfrom2SceneData();

        var sheet = sheetDoc.sheet;
        if(sheet == null)
            return false;

        if(sheet.outline == null)
            return false;

        var viewports = sheet.viewPorts;
        // When viewport rects overlap, the first one in list order that contains the point wins.
        for(int i=0; i<viewports.Count; i++)
        {
            var port = viewports[i];

            var rect = GetPortRect(sheet, port);
            if(rect.Contains(pos))
            {
                data.portId = port.Id;
                // A rect at x 0.2 with width 0.5 and a point at x 0.45 give u = (0.45 - 0.2) / 0.5
                // = 0.5.
                var portUV = new Vector2((pos.x - rect.x) / rect.width, (pos.y - rect.y) / rect.height);
                data.portUV = portUV;
                data.scenePos = ConvertPortPos2Scene(sheetDoc, port, portUV);

                var viewMatrix = GetViewportMatrix(sheetDoc, port);
                data.viewDir = -(Vector3)viewMatrix.GetColumn(1);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The centre is the crop box midpoint in x and z and the half extents come from the viewport
    /// box size on the sheet, both multiplied by cropBoxScale, with 100 used when that is 0. For
    /// example, crop box x -1..3 and box width 0.4 at scale 100 give centre 100 and half width 20,
    /// so x spans 80..120.
    /// </summary>
    public static void GetSheetMinMax(vim.SViewPort port, out Vector2 Vmin, out Vector2 Vmax)
    {
        // using cropBox
        var cb = port.cropBox;

        var cropBoxScale = port.cropBoxScale == 0 ? 100f : port.cropBoxScale;

        Vector2 cropBoxOffset = new Vector2((float)cb.minPt.x + (float)cb.maxPt.x, (float)cb.minPt.z + (float)cb.maxPt.z);
        cropBoxOffset *= 0.5f;
        cropBoxOffset *= cropBoxScale;
        
        Vector2 cropBoxScaleXZ = new Vector2(port.boxMax.x - port.boxMin.x, port.boxMax.y - port.boxMin.y);
        cropBoxScaleXZ *= 0.5f;
        cropBoxScaleXZ *= cropBoxScale;
        
        Vmin = cropBoxOffset - cropBoxScaleXZ;
        Vmax = cropBoxOffset + cropBoxScaleXZ;
    }

    public static Vector3 ConvertPortPos2Scene(vib.Project.Sheet sheetDoc, vim.SViewPort port, Vector2 portUV)
    {
        Vector2 Vmin, Vmax;
        GetSheetMinMax(port, out Vmin, out Vmax);

        // Interpolates the UV across min..max; both axes are then negated, mirroring the negation
        // Belongs2PortData and ProjectOnViewport apply after inverting the matrix.
        double x = portUV.x * (Vmax.x - Vmin.x) + Vmin.x;
        double z = portUV.y * (Vmax.y - Vmin.y) + Vmin.y;

        x = -x;
        z = -z;
        
        // using viewMatrix from sheet
        var viewMatrix = GetViewportMatrix(sheetDoc, port);
        // The point lies in the local y = 0 plane before the matrix carries it into the scene.
        var scenePos = viewMatrix.MultiplyPoint(new Vector3((float)x, 0, (float)z));
        
        return scenePos;
    }

    /// <summary>
    /// View direction is the negated second matrix column and up is the negated third, the same
    /// convention TransformSheetPosition2Scene uses.
    /// </summary>
    public static Vector3 GetPortViewDir(vib.Project.Sheet sheetDoc, vim.SViewPort port)
    {
        return -(Vector3)GetViewportMatrix(sheetDoc, port).GetColumn(1);          
    }

    public static Vector3 GetPortUp(vib.Project.Sheet sheetDoc, vim.SViewPort port)
    {
        return -(Vector3)GetViewportMatrix(sheetDoc, port).GetColumn(2);     
    }

    /// <summary>
    /// With desiredPort set, only that viewport is tested; otherwise every viewport is, and the
    /// candidate with the smallest dist wins. pos stays zero when this returns false.
    /// </summary>
    public static bool TransformScenePosition2Sheet(vib.Project.Sheet sheetDoc, Vector3 scenePos, out Vector2 pos, vim.SViewPort desiredPort = null)
    {
        pos = new Vector2();

        if(sheetDoc.sheet == null)
            return false;

        var sheet = sheetDoc.sheet;

        if(sheet.outline == null)
            return false;

        var viewports = desiredPort == null ? sheet.viewPorts : new List<vim.SViewPort>() {desiredPort};

        var portList = new List<PortSort>();

        foreach(var port in viewports)
        {
            var pd = Belongs2PortData(sheetDoc, scenePos, port);
            if(pd != null)
                portList.Add(pd);
        }
        
        if(portList.Count > 0)
        {
            portList.Sort((x, y) => x.dist.CompareTo(y.dist));

            var portData = portList[0];

            var port = portData.viewport;
            pos = TransformPortUV2SheetUV(sheet, port, portData.portUV);
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Reverses the UV step of TransformSheetPosition2Scene: u 0.5 in a rect at x 0.2 with width
    /// 0.5 gives 0.45.
    /// </summary>
    public static Vector2 TransformPortUV2SheetUV(vim.SSheet sheet, vim.SViewPort viewport, Vector2 portUV)
    {
        var rr = GetPortRect(sheet, viewport);
        return new Vector2(portUV.x * rr.width + rr.x, portUV.y * rr.height + rr.y);
    }

    class PortSort
    {
        public vim.SViewPort viewport;
        public Vector2 portUV;
        public float dist;
    }

    /// <summary>
    /// Height band and distance limits Belongs2PortData applies along the viewport's second axis.
    /// </summary>
    const float floorHeight = 8.858268f;
    const float underFloor = -1.64042f;
    const float thresholdDist = 5.577428f;

    /// <summary>
    /// Takes the point into the viewport frame with the inverse matrix and negates it to match
    /// ConvertPortPos2Scene. When the matrix's second row has no x or z part, the point must lie
    /// between underFloor and floorHeight along that axis and is ranked by distance to a fixed
    /// height. Otherwise its offset along that axis must be under thresholdDist and is ranked by
    /// that offset. Finally the UV must lie within 0..1 inclusive, or null is returned.
    /// </summary>
    static PortSort Belongs2PortData(vib.Project.Sheet sheetDoc, Vector3 scenePos, vim.SViewPort port)
    {
        if(port.cropBox == null)
            return null;
        
        var mat = GetViewportMatrix(sheetDoc, port);
        var matInverse = mat.inverse;
        
        var posViewport = matInverse.MultiplyPoint(scenePos);
        posViewport = -posViewport;
        
        float dist = -1;
        var viewDir = (Vector3)mat.GetRow(1);
        float posViewportY = -posViewport.y * Mathf.Sign(viewDir.y);
        bool heightTest = viewDir.x == 0f && viewDir.z == 0f;
        if(heightTest) // is floor view 
        {
            if(posViewportY < floorHeight && posViewportY > underFloor)
            {
                // sort result by height difference
                dist = Mathf.Abs(3.608924f - posViewportY);
            }
            else
            {
                return null;
            }
        }
        else
        {
            if(Mathf.Abs(posViewport.y) < thresholdDist)
            {   
                // sort result by view dir axises difference 
                dist = Mathf.Abs(posViewportY);
            }
            else
            {
                return null;
            }
        }


        Vector2 Vmin, Vmax;
        GetSheetMinMax(port, out Vmin, out Vmax);


        var portUV = Vector2.zero;
        portUV.x = (posViewport.x - Vmin.x) / (Vmax.x - Vmin.x);
        portUV.y = (posViewport.z - Vmin.y) / (Vmax.y - Vmin.y);

        if(portUV.x < 0 || portUV.y < 0 || portUV.x > 1 || portUV.y > 1)
        {
            return null;
        }


        return new PortSort(){viewport = port, dist = dist, portUV = portUV};
    }

    /// <summary>
    /// Same projection as Belongs2PortData but without the depth test, so any point inside the
    /// viewport extent succeeds; when the UV falls outside 0..1, uv still holds the computed value.
    /// </summary>
    public static bool ProjectOnViewport(vib.Project.Sheet sheetDoc, Vector3 scenePos, vim.SViewPort port, out Vector2 uv)
    {
        uv = Vector2.zero;        

        if(port.cropBox == null)
            return false;
        
        var mat = GetViewportMatrix(sheetDoc, port);
        var matInverse = mat.inverse;
        
        var posViewport = matInverse.MultiplyPoint(scenePos);
        posViewport = -posViewport;

        Vector2 Vmin, Vmax;
        GetSheetMinMax(port, out Vmin, out Vmax);

        uv.x = (posViewport.x - Vmin.x) / (Vmax.x - Vmin.x);
        uv.y = (posViewport.z - Vmin.y) / (Vmax.y - Vmin.y);

        if(uv.x < 0 || uv.y < 0 || uv.x > 1 || uv.y > 1)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns an empty list rather than null when no project is loaded.
    /// </summary>
    public static List<vib.Project.Sheet> GetSheets ()
    {
        var prj = ProjectOpener.LoadedProjectS;
        if(prj != null)
            return prj.Prj4_GetListSheets();
        return new List<vib.Project.Sheet>();
    }   

    /// <summary>
    /// Linear search by Id that returns null for a null sheet, an empty id or no viewports; with
    /// duplicate ids the first match wins.
    /// </summary>
    public static vim.SViewPort GetViewPort (this vim.SSheet sheet, string portId) {
        if(sheet == null)
            return null;

        if(string.IsNullOrEmpty(portId))
            return null;
        
        if(sheet.viewPorts == null)
            return null;
        
        if(sheet.viewPorts.Count == 0)
            return null;
        
        for(int i=0; i<sheet.viewPorts.Count; i++)
        {
            var viewPort = sheet.viewPorts[i];
            if(viewPort.Id == portId)
                return viewPort;
        }

        return null;
    }

    public static vib.Project.Sheet GetSheetDoc(vim.Marker.Sheet sheetStruct)
    {
        return GetSheetDoc(sheetStruct.UUID, sheetStruct.Guid);
    }

    public static vib.Project.Sheet GetSheetDocByUnknownId(string id)
    {
        return GetSheetDoc(id, id);
    }

    /// <summary>
    /// Tries UUID first and falls back to guid only when guid is non-empty and differs, so
    /// GetSheetDocByUnknownId passing the same id twice does a single lookup.
    /// </summary>
    public static vib.Project.Sheet GetSheetDoc(string UUID, string guid)
    {
        var prj = ProjectOpener.LoadedProjectS;
        if(prj == null)
            return null;
            
        vib.Project.Sheet sheetDoc = null;

        if(sheetDoc == null && !string.IsNullOrEmpty(UUID))
            sheetDoc = prj.Prj4_GetSheet(UUID);
        
        if(sheetDoc == null && !string.IsNullOrEmpty(guid) && guid != UUID)
            sheetDoc = prj.Prj4_GetSheet(guid);

        return sheetDoc;
    }

    public static vib.Project.Sheet GetSheetDocByUUID(string UUID)
    {
        var prj = ProjectOpener.LoadedProjectS;
        if(prj == null)
            return null;

        return prj.Prj4_GetSheet(UUID);
    }

    /// <summary>
    /// Returns whatever TryCreate writes to tiles, regardless of its result.
    /// </summary>
    public static MySheetTiles GetSheetTilesByUUID(string UUID)
    {   
        var sd = GetSheetDocByUUID(UUID);

        MySheetTiles tiles;
        MySheetTiles.TryCreate(sd, out tiles);
        return tiles;
    }

    public static MySheetTiles GetSheetTiles(vim.Marker.Sheet sheetStruct)
    {
        var sd = GetSheetDoc(sheetStruct);

        MySheetTiles tiles;
        MySheetTiles.TryCreate(sd, out tiles);
        return tiles;
    }

    /// <summary>
    /// A missing outline gives size (1,1), matching the unit rect GetPortRect returns in that case.
    /// </summary>
    public static Vector2 GetSheetSize(vim.SSheet sheet)
    {
        if(sheet.outline == null)
            return Vector2.one;
        var o = sheet.outline;
        return new Vector2((float)(o.maxPt.x - o.minPt.x), (float)(o.maxPt.y - o.minPt.y));
    }

    /// <summary>
    /// Expresses the viewport box as fractions of the outline: outline x 0..800 and box x 200..600
    /// give x 0.25 and width 0.5.
    /// </summary>
    public static Rect GetPortRect(vim.SSheet sheet, vim.SViewPort port)
    {
        if(sheet.outline == null)
            return new Rect(0, 0, 1, 1) ;

        var outline = sheet.outline;
        var sheetSize = GetSheetSize(sheet);

        var rect = new Rect(
                (port.boxMin.x - (float)outline.minPt.x) / sheetSize.x,
                (port.boxMin.y - (float)outline.minPt.y) / sheetSize.y,
                (port.boxMax.x - port.boxMin.x) / sheetSize.x,
                (port.boxMax.y - port.boxMin.y) / sheetSize.y
        );

        return rect;
    }

    /// <summary>
    /// Puts basis vectors and origin in the columns; m33 is set to 1 because a new Matrix4x4 starts
    /// as all zeros. The root is multiplied on the left, so a local point goes through the crop box
    /// transform first.
    /// </summary>
    public static Matrix4x4 GetViewportMatrix(vib.Project.Sheet sheetDoc, vim.SViewPort port)
    {
        var viewportOffset = port.cropBox.transform;

        Matrix4x4 tm;
        tm = new Matrix4x4();
        tm.SetColumn(0, convert(viewportOffset.BasisX));
        tm.SetColumn(1, convert(viewportOffset.BasisY));
        tm.SetColumn(2, convert(viewportOffset.BasisZ));
        tm.SetColumn(3, convert(viewportOffset.Orig));
        tm.m33 = 1;

        var root = sheetDoc.transform;

        Matrix4x4 rootTM;
        rootTM = new Matrix4x4();
        rootTM.SetColumn(0, convert(root.BasisX));
        rootTM.SetColumn(1, convert(root.BasisY));
        rootTM.SetColumn(2, convert(root.BasisZ));
        rootTM.SetColumn(3, convert(root.Orig));
        rootTM.m33 = 1;

        tm = rootTM * tm;
        return tm;
    }

    /// <summary>
    /// Narrows doubles to floats, so very large coordinates lose precision.
    /// </summary>
    public static Vector3 convert(vim.Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }
}
