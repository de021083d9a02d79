/*
 * Abstract base for highlight components; HighlighterAnimation reads Hightlighted to choose
 * between HighLight and Restore.
 */
using System.ComponentModel;
using UnityEngine;

namespace ui.common
{
    public abstract class IHighlighter : MonoBehaviour
    {
        [DefaultValue(false)]
        public virtual bool Hightlighted { get; protected set; }
        public abstract void HighLight();
        public abstract void Restore();
    }
}
