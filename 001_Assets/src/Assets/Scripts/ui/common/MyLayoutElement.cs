/*
 * Layout settings for one iGUI element: a sort order and a flag that excludes it from layout,
 * whose changes raise OnIgnoreLayoutChanged.
 */
using System;
using iGUI;
using UnityEngine;

public class MyLayoutElement : MonoBehaviour
{
    [SerializeField]
    public iGUIElement element;
    [SerializeField]
    public int order;

    [SerializeField]
    private bool _ignoreLayout;

    /// <summary>
    /// Starts with an empty handler, so the event can be raised without a null check.
    /// </summary>
    public event Action OnIgnoreLayoutChanged = () => { };

    public bool IgnoreLayout
    {
        get
        {
            return _ignoreLayout;
        }

        set
        {
            if (_ignoreLayout == value)
            {
                return;
            }

            _ignoreLayout = value;
            OnIgnoreLayoutChanged();
        }
    }
}
