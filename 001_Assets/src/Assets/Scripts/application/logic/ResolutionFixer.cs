/*
 * Two endless coroutines, started in Start, poll the screen size. One raises the window to at
 * least minWidth by minHeight every 0.3 seconds. The other compares the size with the last seen
 * values every 0.25 seconds and sends a ResolutionChange through Events.CallSync when they differ.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Restricts minimal window/screen resoution
/// will produce ResolutionChange event
/// </summary>
public class ResolutionFixer : MonoBehaviour
{
		private int lastWidth;
		private int lastHeight;

		[SerializeField]
		int minWidth = 1024;
		[SerializeField]
		int minHeight = 768;

		// Use this for initialization
		void Start()
		{
				// Seeding with the startup size keeps the first poll from reporting a change.
				lastWidth = Screen.width;
				lastHeight = Screen.height;

				StartCoroutine(RestrictResolution());
				StartCoroutine(NotifyResolutionChanged());
		}

		private IEnumerator RestrictResolution()
		{
				while (true)
				{
						if (Screen.width < minWidth || Screen.height < minHeight)
						{
								// Only a dimension that is too small is raised: with the defaults,
								// 800x900 becomes 1024x900 in windowed mode.
								Screen.SetResolution(Mathf.Max(minWidth, Screen.width), Mathf.Max(minHeight, Screen.height), false);
						}
						yield return new WaitForSeconds(0.3f);
				}
		}

		private IEnumerator NotifyResolutionChanged()
		{
				while (true)
				{
						if (lastWidth != Screen.width || lastHeight != Screen.height)
						{
								lastWidth = Screen.width;
								lastHeight = Screen.height;
								var ev = new ResolutionChange();
								Events.CallSync(ev);
						}

						yield return new WaitForSeconds(0.25f);
				}
		}
}
