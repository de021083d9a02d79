/// <summary>
/// State the interface shares: whether user input is ignored for now (while screens animate, while a project loads),
/// whether a text field has the keyboard.
/// </summary>
public static partial class UIHelper
{
	/// <summary>
	/// A plain static flag: nothing here clears it, so whoever sets it must clear it again.
	/// </summary>
	public static bool IgnoreInput { get; set; }

	/// <summary>
	/// Asked anew on every read from the FocusManager singleton.
	/// </summary>
	public static bool IsSomeInputFieldFocused
	{
		get { return aux.Singleton<ui.common.FocusManager>.Instance.IsInputFieldFocused(); }
	}
}
