/*
 * Test model holding fill styling (background color and opacity) and border styling (color,
 * weight, line type), which PrimitiveInspector binds to through IPrimitiveInspectorModel. Setters
 * store a value and raise OnModelWasChanged only when it differs, and the inspector subscribes its
 * Refresh to that event to re-read every getter. ChangeBorderWeight moves BorderWeight by twice a
 * float speed, truncated, through the same setter. SaveShapeProps saves nothing.
 */
namespace markup
{
    using System;
    using UnityEngine;

    public class TestPrimitiveInspectorModel : IInspectorModel, IPrimitiveInspectorModel
    {
        public event Action OnModelWasChanged;

        public void SaveShapeProps()
        {
        }

        #region IPrimitiveInspectorModel

        /// <summary>
        /// BackgroundColor is kept even while opacity is None, so restoring opacity brings back the
        /// previous color.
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
                // Storing OpacityTypeEnum.None here makes PrimitiveInspector block its background
                // color controls on its next refresh.
                _opacity = value;
                if (OnModelWasChanged != null)
                {
                    OnModelWasChanged();
                }
            }
        }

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
                // A None line type makes PrimitiveInspector block border weight and color; the
                // stored weight and color stay unchanged.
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
            // Example: BorderWeight 1 and speed -0.8 give (int)(-1.6) = -1, for a result of 0. The
            // inspector's weight input calls this through OnValueModifierWasChandged.
            BorderWeight += (int)(speed * 2);
        }

        #endregion

        private ColorTypeEnum _backgroundColor;
        private OpacityTypeEnum _opacity;

        private ColorTypeEnum _borderColor;
        private int _weight;
        private LineTypeEnum _lineType;
    }
}
