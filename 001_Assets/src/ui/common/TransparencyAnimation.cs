/*
 * Animates an element's opacity between a visible alpha and a hidden alpha. Transparent sets
 * OriginalState, which swaps the From and Target alphas. The tween calls UpadateAlpha at each
 * step, while SetFrom and SetTarget jump straight to an end value.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
	public class TransparencyAnimation : Animatable
	{
		[SerializeField] float hidedAlpha;
		[SerializeField] bool hideWhenTransparence;
		[SerializeField] float visibleAlpha = 1f;
		
		protected float FromAlpha {
			get {
				return OriginalState ? visibleAlpha : hidedAlpha;
			}
		}
		
		protected float TargetAlpha {
			get {
				return OriginalState ? hidedAlpha : visibleAlpha;
			}
		}
		
		protected override object From
		{
			get
			{
				return FromAlpha;
			}
		}
		
		
		protected override object Target
		{
			get
			{
				return TargetAlpha;
			}
		}

		protected override bool HideInOriginalState
		{
			get {
				return hideWhenTransparence;
			}
		}
		
		public bool Transparent {
			get {
				return OriginalState;
			}
			set {
				OriginalState = value;
			}
		}
		
		protected override void Awake()
		{
			base.Awake();
			onUpdateName = "UpadateAlpha";
			easeType = iTweeniGUI.EaseType.easeInOutQuad;
			if (hideWhenTransparence)
			{
				// When hidden elements count as transparent, the starting state follows whether
				// the holder is currently disabled.
				_originalState = !Holder.enabled;
			}
		}
		
		void UpadateAlpha(float alpha)
		{
			Holder.opacity = alpha;
		}
		
		protected override void SetFrom()
		{
			Holder.setOpacity(FromAlpha);
		}
		
		protected override void SetTarget()
		{
			Holder.setOpacity(TargetAlpha);
		}
		
		/// <summary>
		/// Screen changes leave the transparency unchanged.
		/// </summary>
		protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			// do nothing
		}
	}
}
