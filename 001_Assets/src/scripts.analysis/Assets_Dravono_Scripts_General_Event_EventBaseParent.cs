using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// Class, containing all parent method(s) for each child classEvent
/// </summary>
public abstract class EventBaseParent
{
    /// <summary>
    /// Parent invocation method
    /// </summary>
    public abstract void CallSync();

    #region Optimization

    /// <summary>
    /// List, which for making optimization of memory allocation, when invoking
    /// </summary>
    protected static object[] objectArrayForOptimization = new object[1];

    #endregion
}
