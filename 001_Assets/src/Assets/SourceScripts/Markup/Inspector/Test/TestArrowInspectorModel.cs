/*
 * Holds arrow styling values (line color, weight and type, start and end arrowheads, arrowhead
 * size) in private fields and reports edits through one OnModelWasChanged event. Every setter
 * compares the new value with the stored one, writes it, and notifies only when it actually
 * changed, so a listener can re-read all getters. ChangeLineWeight and ChangeArrowheadSize turn a
 * float modifier into an integer step and apply it through the matching setter, so they notify the
 * same way. SaveShapeProps does nothing, so the values exist only for the life of the instance.
 */
namespace markup
{
    using System;
    using UnityEngine;

    public class TestArrowInspectorModel : IInspectorModel, IArrowInspectorModel
    {
        public event Action OnModelWasChanged;

        public void SaveShapeProps()
        {
        }

        #region IArrowInspectorModel

        public ColorTypeEnum LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                // An equal value returns early, so reassigning the current color never notifies
                // listeners.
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
            // Mathf.Approximately treats tiny float noise as zero, so a modifier such as 1e-7
            // leaves the weight untouched and raises nothing.
            if (Mathf.Approximately(modifier, 0.0f))
            {
                return;
            }
            // The step is the modifier doubled and truncated toward zero: 1.6 gives 3, and -0.4
            // gives 0. A zero step reaches the setter as an equal value, so no event fires. No
            // bound is applied to the result.
            LineWeight += (int)(modifier * 2);
        }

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
            // Uses the same doubling and truncation as ChangeLineWeight, so 2.5 gives 5. Writing
            // through ArrowheadSize rather than _arrowheadSize is what raises OnModelWasChanged.
            ArrowheadSize += (int)(modifier * 2);
        }

        #endregion

        /// <summary>
        /// The backing fields hold each type's default (0 or the enum's zero value) until a setter
        /// runs.
        /// </summary>
        private ColorTypeEnum _lineColor;
        private int _weight;
        private LineTypeEnum _lineType;
        private ArrowheadTypeEnum _startArrowheadType;
        private ArrowheadTypeEnum _endArrowheadType;
        private int _arrowheadSize;
    }
}
