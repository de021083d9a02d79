/*
 * Abstract base for components that produce dropdown entries by cloning a prefab and passing each
 * typed item to a callback, possibly spread over frames by a coroutine.
 */
using UnityEngine;
using System.Collections;
using iGUI;

namespace DropDownList
{
	// Listbuilder have to create list, that will consist of set of GameObjects with iGUIListItem component ;
	public abstract class ListBuilder : MonoBehaviour
	{
		public GameObject item;
		
		/// <summary>
		/// The base builder always reports false and ignores writes; only overriding subclasses
		/// keep real state.
		/// </summary>
		public virtual bool Dirty
		{
			get { return false; }
			set {}
		}
		
		public abstract IEnumerator BuildList<T>(System.Action<T> actionOnTheItem) where T : iGUIListItem;
		
		/// <summary>
		/// Clones the item prefab and returns its T component, or null when the clone or the
		/// component is missing.
		/// </summary>
		protected T CreateItem<T>() where T : Component
        {
			GameObject go = (GameObject)GameObject.Instantiate(item);
            if (go == null)
                return null;
            return go.GetComponent<T>();
        }
				
		
	}
}
