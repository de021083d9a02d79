/*
 * Stops a float slider from reacting to input while the current screen is MEASSAGE_BOX or
 * MODAL_BOX, but keeps it drawn. Blocked follows every CurrentStateChanged notification, and
 * beforeDraw/afterDraw wrap the base drawing.
 */
using UnityEngine;
using iGUI;
using System;

namespace ui
{
	public sealed class FloatHorizontalSliderExtented : iGUIFloatHorizontalSlider
	{
		[NonSerialized]
		EventType backupEvent;

		void Start() {
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += StateChangedHandler;
		}

		bool Blocked {
			get;
			set;
		}

		void StateChangedHandler (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			Blocked = to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX;
		}

		protected override void beforeDraw(){
			// e.type is saved first. While blocked, input types become Ignore for the base call,
			// but Repaint and Layout still pass, so the slider keeps its layout and paint.
			backupEvent = e.type;
            if (Blocked && e.type != EventType.Repaint && e.type != EventType.Layout && e.type != EventType.Used && e.type != EventType.Ignore)
                e.type = EventType.Ignore;
            base.beforeDraw();
		}

		protected override void afterDraw(){
            if (Blocked)
                e.type = backupEvent;
			base.afterDraw();
		}
	}
}
