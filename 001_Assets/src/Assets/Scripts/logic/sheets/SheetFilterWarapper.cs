/*
 * Adapts a sheet to IGotName, computing its full display name once in the constructor and
 * returning that cached string.
 */
using UnityEngine;
using aux;

public class SheetFilterWarapper : IGotName {
	private string cache;
	public SheetFilterWarapper(vib.Project.Sheet sheet){
		this.sheet = sheet;
		this.cache = aux.DocumentHelper.GetFullName(sheet);
	}
    public vib.Project.Sheet sheet { get; private set; }
    public string nameStr { get { return cache; } }
}
