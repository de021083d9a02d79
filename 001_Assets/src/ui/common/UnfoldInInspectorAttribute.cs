using UnityEngine;

/// <summary>
/// Marks a serialized field whose object the inspector shows unfolded, inside the component that holds it
/// (the settings controllers' elements). An editor hint only: the player reads nothing from it.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Field)]
public sealed class UnfoldInInspectorAttribute : PropertyAttribute
{
}
