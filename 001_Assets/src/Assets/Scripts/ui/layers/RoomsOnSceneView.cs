/*
 * Declares a holder for a room label's UI parts and an abstract show/hide base for room views.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;

public class SceneRoom5 : MonoBehaviour
{
    public RectTransform container;
    public Image icon;
    public Text label;
}

public abstract class SceneRoomsBase : MonoBehaviour
{
    public abstract void Hide();

    public abstract void Show();
}
