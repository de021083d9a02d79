/*
 * Test model for text shapes that stores text color, size and alignment plus background and border
 * styling, all in private fields. Each setter writes only when the value differs and then raises
 * the single OnModelWasChanged event. ChangeTextSize and ChangeBorderWeight turn a float speed
 * into an integer step of twice its value, truncated toward zero, and apply it through the
 * property setters so listeners are told. SaveShapeProps does nothing, so changes are not written
 * anywhere.
 */
namespace markup
{
    using UnityEngine;

    public class TestTextInspectorModel : IInspectorModel, ITextInspectorModel
    {
        /// <summary>
        /// Declared with the fully qualified System.Action because this file imports only
        /// UnityEngine.
        /// </summary>
        public event System.Action OnModelWasChanged;

        public void SaveShapeProps()
        {
        }

        #region ITextInspectorModel

        public ColorTypeEnum TextColor
        {
            get
            {
                return _textColor;
            }
            set
            {
                if (_textColor == value)
                {
                    return;
                }
                _textColor = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public int TextSize
        {
            get
            {
                return _textSize;
            }
            set
            {
                if (_textSize == value)
                {
                    return;
                }
                _textSize = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public TextAlignmentEnum TextAlignment
        {
            get
            {
                return _textAlignment;
            }
            set
            {
                if (_textAlignment == value)
                {
                    return;
                }
                _textAlignment = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public void ChangeTextSize(float speed)
        {
            if (Mathf.Approximately(speed, 0.0f))
            {
                return;
            }
            // Example: TextSize 10 and speed 0.75 give (int)1.5 = 1, for 11. Speed -0.4 gives 0,
            // so TextSize is reassigned its own value and no event fires.
            TextSize += (int)(speed * 2);
        }

        /// <summary>
        /// The background and border members below sit inside the text region but share the same
        /// event and the same equality guard as the text members.
        /// </summary>
        public ColorTypeEnum BackgroundColor
        {
            get
            {
                return _backgroundColor;
            }
            set
            {
                if (_backgroundColor == value)
                {
                    return;
                }
                _backgroundColor = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public OpacityTypeEnum BackgroundOpacity
        {
            get
            {
                return _opacity;
            }
            set
            {
                if (_opacity == value)
                {
                    return;
                }
                _opacity = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        /// <summary>
        /// Border color is stored apart from TextColor and BackgroundColor, so the three colors can
        /// all differ.
        /// </summary>
        public ColorTypeEnum BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                if (_borderColor == value)
                {
                    return;
                }
                _borderColor = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public int BorderWeight
        {
            get
            {
                return _weight;
            }
            set
            {
                if (_weight == value)
                {
                    return;
                }
                _weight = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        /// <summary>
        /// BorderLineType and BorderWeight are independent fields; choosing a line type does not
        /// reset the weight.
        /// </summary>
        public LineTypeEnum BorderLineType
        {
            get
            {
                return _lineType;
            }
            set
            {
                if (_lineType == value)
                {
                    return;
                }
                _lineType = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public void ChangeBorderWeight(float speed)
        {
            if (Mathf.Approximately(speed, 0.0f))
            {
                return;
            }
            // Same doubling rule as ChangeTextSize; the near-zero check above returns before the
            // setter is reached at all.
            BorderWeight += (int)(speed * 2);
        }

        #endregion

        /// <summary>
        /// Eight fields back the eight properties one to one; _weight and _lineType belong to the
        /// border.
        /// </summary>
        private ColorTypeEnum _textColor;
        private int _textSize;
        private TextAlignmentEnum _textAlignment;
        private ColorTypeEnum _backgroundColor;
        private OpacityTypeEnum _opacity;

        private ColorTypeEnum _borderColor;
        private int _weight;
        private LineTypeEnum _lineType;
    }
}
