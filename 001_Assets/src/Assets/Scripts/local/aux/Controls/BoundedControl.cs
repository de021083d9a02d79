/*
 * Computes a control's screen rectangle from its designed position, mirrored horizontally for
 * left-handed users and offset by the transform position scaled to the screen size.
 */
using aux;
using UnityEngine;

public class BoundedControl : MonoBehaviour
{
	public Rect position;
	private Rect absolutePos;

	public virtual Rect Bound { get { return ButtonPosition; } }

	protected Rect ButtonPosition
	{
		get
		{
			// For example, with a screen width of 1000 and a position spanning x 100 to 200,
			// left-handed mode gives x 800; a transform x of 0.1 then adds 100, giving 900.
			absolutePos = position;
			if (Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
				absolutePos.x = Screen.width - position.xMax;

			if (transform != null)
			{
				absolutePos.x += transform.position.x * Screen.width;
				absolutePos.y += transform.position.y * Screen.height;
			}
			return absolutePos;
		}
	}
}
