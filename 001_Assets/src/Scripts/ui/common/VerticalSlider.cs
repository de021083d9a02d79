/*
 * Immediate-mode vertical slider, drawn as a track style with a thumb style, whose value runs
 * between start and end. Value changes pass through the optional ShouldChangeValue veto and then
 * raise OnValueWasChanged; ValueSilent bypasses both. Dragging works only while IsDragging is set
 * from outside, and it moves the value relative to where it was when dragging began.
 */
using UnityEngine;
using System;
using iGUI;

namespace ui.common {
	public sealed class VerticalSlider : Area {
		[SerializeField]
		float start = 0;

		[SerializeField]
		float end;

		[SerializeField]
		GUIStyle slider;

		[SerializeField]
		GUIStyle thumb;

		public float ValueSilent {
			private get;
			set;
		}

		public float Value {
			get {
			    return ValueSilent;
			}
            set {
                if(ValueSilent == value)
					return;

                var oldValue = ValueSilent;
                // Any veto leaves the value unchanged. With no subscriber, every change is
                // accepted.
                if(ShouldChangeValue != null && ! ShouldChangeValue(oldValue, value))
                    return;

                ValueSilent = value;

                if(OnValueWasChanged != null)
                    OnValueWasChanged(oldValue, ValueSilent);
            }
		}

        public event Action<float, float> OnValueWasChanged;
        // должен отвечать на вопрос, можно ли изменить значение value.
        // используется, когда большой диапазон (+-5000)
        public event Func<float, float, bool> ShouldChangeValue;

		float dragStartValue;
        bool _isDraging;
        public bool IsDragging {
			get { return _isDraging; }
			set {
				if(_isDraging == value)
					return;

				_isDraging = value;
				// Turning dragging either on or off records the current value as the drag start.
				dragStartValue = Value;
		    }
		}

		protected override void EventDispatcher(EventType eventTypeForControl) {
			base.EventDispatcher(eventTypeForControl);

			switch (eventTypeForControl) {
				
				case EventType.MouseDrag:
					MouseDrag();
					break;
				case EventType.Repaint:
					Repaint();
					break;
			}
		}

		void MouseDrag() {
			if(!IsDragging)
				return;

			UnityEngine.GUI.changed = true;
			float localMousePosition = LocalMousePosition;

			// The mouse's offset from the slider's vertical centre is converted into values.
			// Example: a 220-pixel rect with padding 10, thumb 10, start -100 and end 100 gives
			// 200/200 = 1 pixel per value. Being 50 pixels below centre then adds 50 to the start
			// value, clamped to [-100, 100].
			Value = Clamp(dragStartValue + localMousePosition / ValuesPerPixel());
		}

	    private void Repaint() {
			slider.Draw(rect, GUIContent.none, Id);
			thumb.Draw(ThumbRect(), GUIContent.none, Id);
	    }

		/// <summary>
		/// The thumb's top sits (value - start) times the pixels-per-value below the track's top
		/// padding. With the example above, value 0 puts it 100 pixels down.
		/// </summary>
		Rect ThumbRect() {
			float valuesPerPixel = ValuesPerPixel();
			return new Rect(
				rect.x + slider.padding.left,
				ClampedCurrentValue * valuesPerPixel - start * valuesPerPixel + rect.y + slider.padding.top,
				rect.width - slider.padding.horizontal,
				ThumbSize);
		}

		float ValuesPerPixel() {
			return (rect.height - slider.padding.vertical - ThumbSize) / (end - start);
		}

		float ClampedCurrentValue {
			get {return Clamp(Value);}
		}

		float Clamp(float value) {
			return Mathf.Clamp(value, MinValue, MaxValue);
		}

		float MaxValue {
			get {return Mathf.Max(start, end);}
		}

		float MinValue {
			get {return Mathf.Min(start, end);}
		}

		float ThumbSize {
			get {
				if (thumb.fixedHeight != 0)
					return thumb.fixedHeight;
				return thumb.padding.vertical;
			}
		}

		float LocalMousePosition {
			get { return e.mousePosition.y - rect.center.y; }
		}

		public override void onCreate() {
			base.onCreate();
			slider = new GUIStyle(GUIStyle.none);
			thumb = new GUIStyle(GUIStyle.none);
		}

		protected override void Awake() {
			base.Awake();
		}

		protected override void Start() {
			base.Start();
		}
	}
}
