/*
 * Swaps the animator's controller for one from a serialized list by index, ignoring indexes
 * outside the list.
 */
using UnityEngine;
using System.Collections.Generic;

public class MultiStateAnimator : MonoBehaviour
{
		[SerializeField]
		private Animator animator;

		[SerializeField]
		private List<RuntimeAnimatorController> states;

		public void SetState(int i)
		{
				if (i < 0 || i >= states.Count)
						return;

				animator.runtimeAnimatorController = states[i];
		}
}
