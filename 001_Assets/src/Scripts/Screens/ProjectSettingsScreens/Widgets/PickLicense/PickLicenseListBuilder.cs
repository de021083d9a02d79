using UnityEngine;
using aux;
using vim;

/// <summary>
/// Reusable list controller that lays out PickLicenseView rows for PickLicenseModel items.
/// </summary>
public class PickLicenseListBuilder : ReusableItemController5<PickLicenseModel, PickLicenseView>
{
}
