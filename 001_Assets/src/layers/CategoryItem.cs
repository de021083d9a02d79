/*
 * Contract for rows in the layers windows: a Guid identity, the category, discipline and title
 * shown, whether the row is a layer, and two ways to put its view under a parent transform.
 */
using System;
using UnityEngine;

namespace layers
{
	/// <summary>
	/// A row of the layers windows: a layer (category) or an object in it; it shows itself under a parent transform.
	/// </summary>
	public interface CategoryItem
	{
		Guid ID { get; }
		/// <summary>The category (layer) the row belongs to.</summary>
		int CategoryID { get; }
		int Discipline { get; }
		string Title { get; }
		bool IsLayer { get; }
		/// <summary>The layer row an object row sits under (null for a layer).</summary>
		CategoryItem Parent { get; }

		void Spawn(Transform parent, float position);
		void Spawn(Transform parent, float position, bool isSelected);
	}
}
