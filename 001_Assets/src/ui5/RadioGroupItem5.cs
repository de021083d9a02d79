/*
 * Bridges a ButtonToggle5 to a radio group. Selected reads and sets the toggle's state, and the
 * toggle's clickCallback is passed on as OnAction carrying this item, which RadioGroup5 turns into
 * a selection. The toggle is looked up lazily, so Selected works even before Start.
 */
using System;
using UnityEngine;

namespace ui5
{
	/// <summary>One choice of a Unity UI radio group: a button toggle with an id, on while it is the chosen one.</summary>
	[RequireComponent(typeof(ButtonToggle5))]
	public class RadioGroupItem5 : MonoBehaviour
	{
		public event Action<RadioGroupItem5> OnAction;

		[SerializeField]
		private int _index = -1;

		private ButtonToggle5 _holder;

		public ButtonToggle5 holder
		{
			get
			{
				if (_holder == null)
					_holder = GetComponent<ButtonToggle5>();
				return _holder;
			}
		}

		public int Id
		{
			get { return _index; }
			set { _index = value; }
		}

		public bool Selected
		{
			get { return holder.IsOn; }
			set { holder.SetState(value); }
		}

		protected virtual void Start()
		{
			holder.clickCallback += Action;
		}

		protected virtual void Action()
		{
			if (OnAction != null)
				OnAction(this);
		}
	}
}
