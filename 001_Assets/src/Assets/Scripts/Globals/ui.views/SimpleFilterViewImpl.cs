/*
 * Wraps the InputField on the same object as a filter input. Awake caches the field, and Start
 * subscribes to its value changes. Each change raises OnFilterValueChanged without the new text,
 * so listeners read TextField.text themselves.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using ui.behaviours;

/// <summary>Simple input filter.</summary>
[RequireComponent(typeof(InputField))]
public class SimpleFilterViewImpl5 : MonoBehaviour, FilterView
{
    #region Events

    /// <summary>Fired when the input value changed.</summary>
    public event Action OnFilterValueChanged;
    #endregion

    /// <summary>The input field.</summary>
    public InputField TextField { get; private set; }

    #region Lifecycle

    /// <summary>See <see cref="FilterView.Clear()"/>.</summary>
    public void Clear()
    {
        if (TextField != null)
        {
            TextField.text = string.Empty;
        }
    }

    /// <summary>See <see cref="FilterView.IsNullOrEmpty()"/>.</summary>
    public bool IsNullOrEmpty()
    {
        // Before Awake has cached the field this reports empty.
        return TextField == null || string.IsNullOrEmpty(TextField.text);
    }

    protected virtual void Awake()
    {
        TextField = GetComponent<InputField>();
    }

    protected virtual void Start()
    {
        // The listener is added in Start, so text changes made before Start raise no event.
        TextField.onValueChanged.AddListener(OnChangeCallback);
    }
    #endregion

    /// <summary>Notifies the listeners that input value was changed.</summary>
    protected virtual void OnChangeCallback(String s)
    {
        if (this.OnFilterValueChanged != null)
        {
            this.OnFilterValueChanged();
        }
    }
}
