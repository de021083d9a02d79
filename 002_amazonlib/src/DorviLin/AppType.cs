/*
 * Lists application kinds as an enum; the first thirteen members number implicitly from 0 to 12,
 * and the aliases below share those values.
 */
namespace DorviLin
{
    public enum AppType
    {
        Share,
        ShareGUI,
        Console,
        Editor,
        Viewer,
        Revit,
        Autocad,
        Navisworks,
        NavisworksClashes,
        Archicad,
        Sketchup,
        ImportFBX,
        ImportIFC,
        // the names later callers (003) use
        SketchUp = Sketchup,
        skp = Sketchup,
        ArchiCad = Archicad,
        AutoCad = Autocad,
        Navis = Navisworks,
        Ifc = ImportIFC,
        /// <summary>
        /// Explicit values from 100 keep these clear of the implicit range.
        /// </summary>
        ObjectDxf = 100,
        Stp = 101,
        Rhino = 102,
        Iges = 103,
        Civil3D = 104,
        Inventor = 105,
        cad2d = 106,
        cad3d = 107,
        cadViewer2d = 108,
        cadViewer3d = 109,
    }
}
