/*
 * Animation on a RectTransform that turns the parent canvas's pixel-perfect rendering off while a
 * tween runs and back on when it finishes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class AnimatableElement : Animatable5
	{
		public RectTransform Element { get; protected set;}
		public Canvas Canvas { get; protected set;}
		
		protected AnimatableElement() : base(){}

		protected bool PixelPerfect
		{ 
			set
			{
				// A nested canvas must override the inherited setting for its own pixelPerfect to
				// take effect.
				if ( !Canvas.isRootCanvas)
				{
					Canvas.overridePixelPerfect = true;
				}
				Canvas.pixelPerfect = value;
			}
		}

		protected override void Awake()
		{
			base.Awake();
			Element = transform as RectTransform;
			Canvas = GetComponentInParent<Canvas>();
		}		 
		
		public override void Reset()
		{
			base.Reset();		
			// Re-adds the handlers after base.Reset has cleared all subscribers. Finishing always
			// sets pixel-perfect to true, not to its earlier value.
			AnimationStarted += DisablePixelPerfect;
			AnimationFinished += EnablePixelPerfect;
		}
		

		protected virtual void EnablePixelPerfect()
		{
			PixelPerfect = true;
		}

		protected virtual void DisablePixelPerfect()
		{
			PixelPerfect = false;
		}
	}
}
