/*
 * Cycles a RawImage through textures by tweening an index linearly from 0 to the last texture over
 * animationInterval seconds and looping. Each value iTween passes to setTexture selects the shown
 * texture. Play shows the image and starts the loop; Stop hides it and aborts the tween.
 */
using UnityEngine;
using iHelper;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(RawImage))]
	public sealed class RawImageAnimation : Animatable5
	{
		[SerializeField] Texture2D[] textures;
		[SerializeField] float	animationInterval = 3f;
		[SerializeField] bool	autoStart;
		
		RawImage holder;
		bool _active;
		
		public RawImageAnimation() : base(){}
		
		protected override void Awake()
		{
			base.Awake();
			holder = GetComponent<RawImage>();

			onUpdateName = "setTexture";
			easeType = iTween.EaseType.linear;
			loopType = iTween.LoopType.loop;
		}

		void Start()
		{
			if ( autoStart)
			{
				Play();
			}
		}

		public bool Active 
		{ 
			get 
			{
				return _active;
			} 
			// Example: four textures and the default interval give a 3-second loop over indices 0
			// to 3. Deactivating only aborts the tween and leaves the last texture assigned.
			private set 
			{
				if ( _active == value) { return; }
				_active = value;
				
				holder.enabled = _active;
				
				if ( _active)
				{
					animationTime = animationInterval;
					AnimationState = AnimationStateEnum.ReadyToStart;
				}
				else
				{
					AbortAnimation();
				}
			} 
		}

		public void Play()
		{
			Active = true;
		}
		
		public void Stop()
		{
			Active = false;
		}
		
		int FromIndex{
			get{return 0;}
		}
		int TargetIndex{
			get{
				return textures.Length - 1;
			}
		}
		protected override object From{get{return FromIndex;}}
		protected override object Target{
			get{return TargetIndex;}
		}

		protected override void SetFrom()
		{
		}

		protected override void SetTarget()
		{
		}
		
		/// <summary>
		/// Indices past the end of the array are ignored.
		/// </summary>
		void setTexture( int index)
		{
			if ( index < textures.Length)
			{
				holder.texture = textures [index];
			}
		}
	}
}
