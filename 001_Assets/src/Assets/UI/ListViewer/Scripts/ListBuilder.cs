/*
 * Base class for list builders. Subclasses implement Build, CancelBuilding, Connect and
 * Disconnect, and call BuildStarted and BuildStoped to raise BuildActivated with true or false.
 */
using System;
using UnityEngine;

namespace ui.common
{
	public abstract class ListBuilder : MonoBehaviour
	{
		public event Action<bool> BuildActivated;
		
		protected void BuildStarted()
		{
			if (BuildActivated != null)
			{
				BuildActivated(true);
			}
		}
		
		protected void BuildStoped()
		{
			if (BuildActivated != null)
			{
				BuildActivated(false);
			}
		}
		
		public abstract void Build();
		
		public abstract void CancelBuilding();
		
		public abstract void Connect();
		
		public abstract void Disconnect();
	}
}
