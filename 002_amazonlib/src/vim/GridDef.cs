/*
 * Adds grid-line data to the partial SceneDef. grids has no initializer, so it starts null and
 * readers must check it before iterating.
 */
using System;
using System.Collections.Generic;

// The building's grid lines (axes) as the viewer's minimap draws and labels them.
namespace vim
{
	/// <summary>A grid line of the building: its name (the axis label), where it starts, its direction and length.</summary>
	public class GridDef
	{
		public string name;
		public Vector3 start;
		public Vector3 dir;
		public float length;
	}

	public partial class SceneDef
	{
		/// <summary>The grid lines, where the scene has them (null: none).</summary>
		public List<GridDef> grids;
	}
}
