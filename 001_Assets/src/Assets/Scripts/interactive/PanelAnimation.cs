/*
 * Animation that tweens a Vector2 between FromPosition and TargetPosition and writes each step to
 * the element's anchoredPosition.
 */
using UnityEngine;
using iHelper;
using UnityEngine.EventSystems;

namespace ui5
{
	public abstract class PanelAnimation : AnimatableElement
	{

		protected PanelAnimation() : base(){}
		
		protected override void Awake()
		{
			base.Awake();
			// iTween calls this method by name on every update with the interpolated position, so
			// renaming it breaks the animation.
			onUpdateName = "updateHolderPosition";		
		}
		
		protected virtual Vector2 FromPosition{ get; set;}
		protected virtual Vector2 TargetPosition{ get; set;}
		
		public virtual void updateHolderPosition( Vector2 position)
		{
			Element.anchoredPosition = position;
		}

		protected override object From{ get{ return FromPosition;}}
		
		protected override object Target{ get{ return TargetPosition;}}

		protected override void SetFrom()
		{
			updateHolderPosition( FromPosition);
		}

		protected override void SetTarget()
		{
			updateHolderPosition( TargetPosition);
		}
	}
}
