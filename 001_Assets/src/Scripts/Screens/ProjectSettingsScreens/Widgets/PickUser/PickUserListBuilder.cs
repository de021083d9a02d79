using UnityEngine;
using aux;


/// <summary>
/// Reusable list controller that lays out PickUserView rows for PickUserModel items.
/// </summary>
public class PickUserListBuilder : ReusableItemController5<PickUserModel, PickUserView>
{
}
