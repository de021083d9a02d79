/*
 * One-line field whose Content replaces each character with MaskCharacter during repaint and
 * mouse-down events.
 */
using UnityEngine;
using ui.common;

namespace ui.text
{
	public class OnelinePasswordField : ui.text.OnelineField
    {
        public char MaskCharacter = '*';

        protected override void Awake()
        {
            base.Awake();
        }

        public override GUIContent Content
        {
            get
            {
                GUIContent text = base.Content;
                text.text = PasswordFieldGetStrToShow(text.text, MaskCharacter);
                return text;
            }
        }

        private static string PasswordFieldGetStrToShow(string password, char maskChar)
        {
            // A null or empty password is returned as it is.
            if (string.IsNullOrEmpty(password))
            {
                return password;
            }
            else if ((Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown))
            {
                // For example, "abc" with '*' becomes "***", so the length is kept.
                return string.Empty.PadRight(password.Length, maskChar);
            }
            else
            {
                // All other event types get the real text.
                return password;
            }
        }
    }
}
