/*
 * On Awake, sets the Area on this object as the InteractiveArea of every non-null StyleController
 * in dependensies, so they all share that area. A null array or null entries are skipped.
 */
using UnityEngine;

namespace ui.common
{
	[RequireComponent(typeof(Area)), ExecuteInEditMode]
	public sealed class ComplexStyleController : MonoBehaviour
	{
		[SerializeField]
		private StyleController[] dependensies;
		
		public ComplexStyleController() : base()
		{
		}
		
		
		private Area Holder { get; set; }
		
		private void Awake()
		{
			Holder = GetComponent<Area>();
			if (dependensies != null)
			{
				for (var i = 0; i < dependensies.Length; i += 1)
				{
					if (dependensies[i] == null)
					{
						continue;
					}
					dependensies[i].InteractiveArea = Holder;
				}
			}
		}
	}
}
