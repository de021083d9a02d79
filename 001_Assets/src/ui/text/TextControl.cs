/*
 * Holds a field's value behind a chain of change checks and a change callback, keeps one focused
 * field at a time through the FocusManager singleton, and edits the value from key-down events. A
 * key-down goes to ProcessEvent only while the field is focused and editable; ProcessEvent runs
 * ProcessKeyDown and then keyPressedCallback. Typed characters always go at the end of the value,
 * and a selection is removed rather than edited in place.
 */
using System;
using UnityEngine;
using ui.common;

namespace ui.text
{
	/// <summary>
	/// A text field: shows its value, takes the focus on a click (FocusManager), and while focused edits its
	/// value with the keys typed. Subclasses (OnelineField, MultilineField) decide what Return does.
	/// </summary>
	public partial class TextControl : Element
	{
		/// <summary>Called with the control when its value changed.</summary>
		public Action<TextControl> valueChangeCallback;
		/// <summary>Called with the control when Return ends the input.</summary>
		public Action<TextControl> enterKeyCallback;
		public Action<TextControl> focusCallback;
		public Action<TextControl> unFocusCallback;
		/// <summary>Called with each key event the focused control gets (after it took the key).</summary>
		public Action<EventWrapper> keyPressedCallback;
		/// <summary>Asked (old value, new value) before a change; any answer false refuses it.</summary>
		public Func<string, string, bool> ShouldChangeValue;

		public bool readOnly;
		protected bool multiline;

		/// <summary>
		/// Never null: both setters turn null into an empty string.
		/// </summary>
		private string _value = string.Empty;
		private Color defaultColor = Color.white;

		/// <summary>The value, set without asking or telling anyone.</summary>
		public string ValueSilent
		{
			get { return _value; }
			set
			{
				_value = value ?? string.Empty;
				// TitleSilence is used rather than Title, since Title routes back through Value
				// and its checks.
				TitleSilence = _value;
			}
		}

		public string Value
		{
			get { return _value; }
			set
			{
				value = value ?? string.Empty;
				if (_value == value)
					return;
				if (ShouldChangeValue != null)
				{
					// Each check is called on its own, because invoking a multicast Func directly
					// returns only the last answer. The first false stops the change, and no
					// callback runs.
					foreach (Func<string, string, bool> check in ShouldChangeValue.GetInvocationList())
					{
						if (!check(_value, value))
							return;
					}
				}
				ValueSilent = value;
				if (valueChangeCallback != null)
					valueChangeCallback(this);
			}
		}

		/// <summary>The value, under the element's name for its text (first-commit code sets and reads a field's Title).</summary>
		public override string Title { get { return Value; } set { Value = value; } }

		/// <summary>What the field shows: its value (a password field masks it).</summary>
		public virtual GUIContent Content
		{
			get { return new GUIContent(FormatProvider == null ? Value : string.Format(FormatProvider, "{0}", Value)); }
		}

		public bool Focused { get; private set; }

		public void SetDefaultColor(Color color)
		{
			defaultColor = color;
			labelColor = color;
		}

		public void focus()
		{
			if (Focused)
				return;
			// The previous field is unfocused first, so its unFocusCallback runs before this
			// field's focusCallback and the manager holds at most one field.
			var focusManager = aux.Singleton<FocusManager>.Instance;
			if (focusManager.FocusedControl != null)
				focusManager.FocusedControl.unFocus();
			Focused = true;
			focusManager.FocusedControl = this;
			PlaceCompositionCursor();
			if (focusCallback != null)
				focusCallback(this);
		}

		public void unFocus()
		{
			if (!Focused)
				return;
			Focused = false;
			var focusManager = aux.Singleton<FocusManager>.Instance;
			// Cleared only while the manager still points here, so it never drops another field
			// that already took the focus.
			if (focusManager.FocusedControl == this)
				focusManager.FocusedControl = null;
			if (unFocusCallback != null)
				unFocusCallback(this);
		}

		protected override void Awake()
		{
			base.Awake();
			shouldBeLocalized = false;
			// A click on the field focuses it; a click elsewhere unfocuses it.
			clickCallback += focus;
			OnExternalClick += unFocus;
		}

		public override void ProcessEvent(EventWrapper current)
		{
			if (current.Type == EventType.KeyDown && Focused)
			{
				// keyPressedCallback runs even when ProcessKeyDown refused the key, as it does for
				// a read-only field.
				ProcessKeyDown(current);
				if (keyPressedCallback != null)
					keyPressedCallback(current);
			}
			else
				base.ProcessEvent(current);
		}

		// The focused field takes the key-down events (the keyboard's control); Area passes a key on to hot keys only,
		// which stay off while a field has the focus.
		protected override void EventDispatcher(EventType eventTypeForControl)
		{
			if (eventTypeForControl != EventType.KeyDown || !Focused || readOnly)
			{
				base.EventDispatcher(eventTypeForControl);
				return;
			}
			ProcessEvent(new EventWrapper(e));
			e.Use();
		}

		/// <summary>
		/// Edits the value with a key typed while focused; false when the control does not take the key.
		/// </summary>
		protected virtual bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!Focused || readOnly)
				return false;

			// Backspace or a printable character replaces a selection. For "hello" with "ell"
			// selected, Backspace gives "ho" and typing 'a' gives "hoa".
			if (Editor.hasSelection && (currentEvent.KeyCode == KeyCode.Backspace || (currentEvent.Character != '\0' && !char.IsControl(currentEvent.Character))))
			{
				var rest = UnselectedValue();
				if (currentEvent.KeyCode == KeyCode.Backspace)
				{
					Value = rest;
					return true;
				}
				Value = rest + currentEvent.Character;
				return true;
			}

			if (currentEvent.KeyCode == KeyCode.Backspace)
			{
				// Without a selection, Backspace drops the last character; on an empty value
				// nothing changes, yet the key still counts as taken.
				if (_value.Length > 0)
					Value = _value.Substring(0, _value.Length - 1);
				return true;
			}

			char c = currentEvent.Character;
			// A new line is added only in a multiline field with Shift or Control held; a plain
			// Return adds nothing here. Other control characters are ignored but still reported as
			// taken.
			bool newLine = multiline && (c == '\n' || c == '\r') &&
				(currentEvent.Modifiers & (EventModifiers.Shift | EventModifiers.Control)) != 0;
			if (newLine)
				Value = _value + "\n";
			else if (c != '\0' && !char.IsControl(c))
				Value = _value + c;
			return true;
		}
	}
}
