using UnityEngine;
using vim4;


/// <summary>
/// Picker of sizes <see cref="SheetSizeGUI"/> 
/// </summary>
public class GUISizePicker : GUIPicker<int, SizeToggle>
{
   
}
