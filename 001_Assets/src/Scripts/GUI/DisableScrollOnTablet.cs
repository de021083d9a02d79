/*
 * Has no members; attaching it makes Unity also add an iGUIScrollViewExtented.
 */
using UnityEngine;

[RequireComponent(typeof(ui.iGUIScrollViewExtented))]
public class DisableScrollOnTablet : MonoBehaviour
{
}
