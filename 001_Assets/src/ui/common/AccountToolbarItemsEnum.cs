/*
 * Names the two account menu entries by fixed integer ids.
 */
namespace ui.common
{
	/// <summary>The account toolbar's menu items (their RadioGroupItem ids): the profile, logging out.</summary>
	public enum AccountToolbarItemsEnum
	{
		ItemProfile = 0,
		ItemLogout = 1,
	}
}
