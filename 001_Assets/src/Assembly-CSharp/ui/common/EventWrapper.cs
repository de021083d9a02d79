/*
 * Takes a snapshot of a Unity GUI Event when it is queued for later handling. Raw is a copy made
 * with Event's copy constructor, and the common fields are read once in the constructor. Later
 * reuse of Event.current by Unity therefore does not change what a queued handler sees.
 */
using UnityEngine;

namespace ui.common
{
    public class EventWrapper
    {
        #region Public data

        public Event Raw { get; private set; }

        public EventType Type { get; private set; }
        public Vector2 Position { get; private set; }
        public KeyCode KeyCode { get; private set; }
        public EventModifiers Modifiers { get; private set; }
        public int ClickCount { get; private set; }
        public char Character { get; private set; }

        #endregion

        public EventWrapper(Event raw)
        {
            Raw = new Event(raw);

            Type = raw.type;
            Position = raw.mousePosition;
            KeyCode = raw.keyCode;
            Modifiers = raw.modifiers;
            ClickCount = raw.clickCount;
            Character = raw.character;
        }

        public override string ToString()
        {
            string log = "EventWrapper:";
            log += "\n  Type: " + Type;
            log += "\n  KeyCode: " + KeyCode;
            log += "\n  Position: " + Position;
            log += "\n  Modifiers: " + Modifiers;
            log += "\n  ClickCount: " + ClickCount;
            log += "\n  Character: " + Character;
            return log;
        }
    }
}
