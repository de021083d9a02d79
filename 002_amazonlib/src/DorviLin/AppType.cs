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
    }
}
