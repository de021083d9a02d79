/*
 * Raises OnCountWasChanged with the new count only when Add, Remove or Clear actually changes the
 * set.
 */
using System;
using System.Collections.Generic;

namespace aux
{
	/// <summary>
	/// A set that tells when its count changes.
	/// </summary>
	public class NotifyingHashSet<T> : HashSet<T>
	{
		public event Action<int> OnCountWasChanged;

		/// <summary>
		/// These methods hide the base ones with new, so calls made through a HashSet&lt;T&gt;
		/// reference raise no event.
		/// </summary>
		public new bool Add(T item)
		{
			if (!base.Add(item))
				return false;
			FireCountChanged();
			return true;
		}

		public new bool Remove(T item)
		{
			if (!base.Remove(item))
				return false;
			FireCountChanged();
			return true;
		}

		public new void Clear()
		{
			if (Count == 0)
				return;
			base.Clear();
			FireCountChanged();
		}

		private void FireCountChanged()
		{
			if (OnCountWasChanged != null)
				OnCountWasChanged(Count);
		}
	}
}
