/*
 * Gives notification elements value equality by kind and value, so equal ones count as one in
 * hash-based collections.
 */
using UnityEngine;

/// <summary>What a notification tells about.</summary>
public enum NotificationType
{
    CameraShare,
    ViewPoints
}

/// <summary>
/// A notification's element (camera share, a saved view point): its kind and the value it tells about. Two
/// notifications of the same kind about the same value are the same one (NotificationViewer shows it once).
/// </summary>
public class BaseNotification : MonoBehaviour
{
    public NotificationType Type { get; protected set; }

    public string Value { get; protected set; }

    public override bool Equals(object obj)
    {
        var other = obj as BaseNotification;
        if (other == null)
            return false;
        return Type == other.Type && Value == other.Value;
    }

    public override int GetHashCode()
    {
        // A null Value hashes like an empty one, keeping the hashes of equal notifications equal.
        return (int)Type ^ (Value ?? string.Empty).GetHashCode();
    }
}
