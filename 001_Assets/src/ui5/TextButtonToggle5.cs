/*
 * Exposes the caption of a ButtonToggle5 as Title. The Text component is found lazily, first on
 * this object and then among its children, and cached once found. GetText returns the same string.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class TextButtonToggle5 : ButtonToggle5, ITextElement5
    {
        #region Data
        Text _text; 
        Text text
        {
            get
            {
                if (_text == null)
                {
                    _text = GetComponent<Text>();
                }
                // Searched again on every access until a Text turns up.
                if (_text == null)
                {
                    _text = GetComponentInChildren<Text>();
                }

                return _text;
            }
            set { _text = value; }
        }
        #endregion

        #region Public methods
        public string Title
        {
            get { return text.text; }
            set { text.text = value; }
        }

        public string GetText()
        {
            return Title;
        }
        #endregion
    }
} // namespace ui5
