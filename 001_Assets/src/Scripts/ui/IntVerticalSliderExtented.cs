/*
 * Vertical int slider that ignores input while it is not Active but still draws. Active is false
 * when either Passive or Blocked is set. Passive is only set from outside. Blocked is also driven
 * by CurrentStateChanged and is true only for MEASSAGE_BOX or MODAL_BOX screens. beforeDraw swaps
 * input event types to Ignore, and afterDraw puts back the saved type.
 */
using UnityEngine;
using iGUI;
using System;

namespace ui
{
	public sealed class IntVerticalSliderExtented : iGUIIntVerticalSlider
	{
		[NonSerialized]
		EventType backupEvent;

		public bool Active {
			get { return  ! Passive && !Blocked; }
		}

		public bool Passive {
			private get;
			set;
		}

		public bool Blocked {
			private get;
			set;
		}

		void Start() {
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += StateChangedHandler;
		}

		void StateChangedHandler (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			Blocked = to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX;
		}

		protected override void beforeDraw(){
			backupEvent = e.type;
            if (!Active && e.type != EventType.Repaint && e.type != EventType.Layout && e.type != EventType.Used && e.type != EventType.Ignore)
                e.type = EventType.Ignore;
            base.beforeDraw();
		}

		protected override void afterDraw(){
            if (!Active)
                e.type = backupEvent;
            base.afterDraw();
		}
	}
}
