/*
 * Overrides the SteamVR play area scale with a fixed constant factor.
 */
using UnityEngine;

public class MySteamVR_PlayArea : SteamVR_PlayArea
{

		protected override float Scale()
		{
				return 3.28084f;
		}
}
