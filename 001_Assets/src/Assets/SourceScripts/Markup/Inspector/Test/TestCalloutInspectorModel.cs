/*
 * Test model for a callout that combines three groups of styling state: background color and
 * opacity, arrow line and arrowhead settings, and text color, size and alignment. All eleven
 * values live in private fields and share a single OnModelWasChanged event, so a listener cannot
 * tell which group changed and must re-read the getters. Each setter notifies only on a real
 * change. The three Change* helpers move an integer size by twice a float modifier, truncated,
 * through those setters.
 */
namespace markup
{
    using System;
    using UnityEngine;

    public class TestCalloutInspectorModel : IInspectorModel, IArrowInspectorModel, ICalloutInspectorModel
    {
        /// <summary>
        /// Raised by every setter in all three groups after its field is updated, so handlers
        /// already see the new value through the getters.
        /// </summary>
        public event Action OnModelWasChanged;

        public void SaveShapeProps()
        {
        }

        #region ICalloutInspectorModel

        public ColorTypeEnum BackgroundColor
        {
            get
            {
                return _backgroundColor;
            }
            set
            {
                // Without this guard, a handler that writes back the value it has just read would
                // raise the event again each time.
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

        /// <summary>
        /// Opacity is stored independently of BackgroundColor; changing it never clears or adjusts
        /// the color.
        /// </summary>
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

        #endregion

        #region IArrowInspectorModel

        public ColorTypeEnum LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                if (_lineColor == value)
                {
                    return;
                }
                _lineColor = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        /// <summary>
        /// Any int is stored as given; the setter performs no range check.
        /// </summary>
        public int LineWeight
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

        public LineTypeEnum LineType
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

        public void ChangeLineWeight(float modifier)
        {
            if (Mathf.Approximately(modifier, 0.0f))
            {
                return;
            }
            // Example: LineWeight 4 and modifier -1.3 give (int)(-2.6) = -2, so the setter stores
            // 2 and fires once.
            LineWeight += (int)(modifier * 2);
        }

        /// <summary>
        /// Start and end arrowheads are separate fields, so setting one never changes the other.
        /// </summary>
        public ArrowheadTypeEnum StartArrowheadType
        {
            get
            {
                return _startArrowheadType;
            }
            set
            {
                if (_startArrowheadType == value)
                {
                    return;
                }
                _startArrowheadType = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public ArrowheadTypeEnum EndArrowheadType
        {
            get
            {
                return _endArrowheadType;
            }
            set
            {
                if (_endArrowheadType == value)
                {
                    return;
                }
                _endArrowheadType = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public int ArrowheadSize
        {
            get
            {
                return _arrowheadSize;
            }
            set
            {
                if (_arrowheadSize == value)
                {
                    return;
                }
                _arrowheadSize = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

        public void ChangeArrowheadSize(float modifier)
        {
            if (Mathf.Approximately(modifier, 0.0f))
            {
                return;
            }
            // Same rule as for line weight: 0.49 doubles to 0.98 and truncates to 0, so any
            // modifier smaller than 0.5 in magnitude changes nothing.
            ArrowheadSize += (int)(modifier * 2);
        }

        #endregion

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

        /// <summary>
        /// Alignment is a plain enum swap with no side effect beyond the change notification.
        /// </summary>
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
            // Text size follows the same step rule: speed 3.2 gives (int)6.4 = 6, so TextSize 12
            // becomes 18 with one notification.
            TextSize += (int)(speed * 2);
        }

        #endregion

        /// <summary>
        /// The fields are grouped to mirror the three property regions; no setter touches a field
        /// of another group.
        /// </summary>
        private ColorTypeEnum _backgroundColor;
        private OpacityTypeEnum _opacity;

        private ColorTypeEnum _lineColor;
        private int _weight;
        private LineTypeEnum _lineType;
        private ArrowheadTypeEnum _startArrowheadType;
        private ArrowheadTypeEnum _endArrowheadType;
        private int _arrowheadSize;

        private ColorTypeEnum _textColor;
        private int _textSize;
        private TextAlignmentEnum _textAlignment;
    }
}
