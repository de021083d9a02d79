/*
 * Declares the calls a ruler mode gets when switched on, off and ticked.
 */
using UnityEngine;

// One way of measuring with the ruler (snap, normals, two objects): Ruler switches between them and ticks the current one.
public interface IRulerMode
{
    bool sendStatisticsOnMove { get; set; }
    void OnEnabled();
    void OnDisabled();
    void Tick();
}
