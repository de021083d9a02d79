/*
 * SetState stores the state and has the subclass redraw. OnValidate redraws when the serialized
 * state is edited in the Inspector, so the scene shows the saved state outside Play mode.
 */
using UnityEngine;

namespace ui5
{
	/// <summary>A Unity UI element with an on/off state; a subclass shows the state (RefreshView).</summary>
	public abstract class Toggle5 : MonoBehaviour
	{
		[SerializeField]
		protected bool _state;

		public bool IsOn
		{
			get { return _state; }
		}

		public void SetState(bool state)
		{
			_state = state;
			RefreshView();
		}

		protected virtual void OnValidate()
		{
			RefreshView();
		}

		protected virtual void Awake()
		{
		}

		/// <summary>Shows the state on the element.</summary>
		protected abstract void RefreshView();
	}
}
