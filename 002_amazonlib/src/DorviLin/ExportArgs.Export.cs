/*
 * Looks, under the service client's lock, for the first connected CAD mirror among its apps. It
 * then hands that app this object's serialized bytes as a task, and the caller's progress and
 * answer go with it.
 */
using System;
using DorviLin;

namespace vim
{
	public partial class ExportArgs
	{
		/// <summary>Runs the export in the connected CAD app (its "rpcExport" task); answer(link result, the app's answer).
		/// Without a CAD app on the link the answer is ErrorAppNotFound.</summary>
		public void doExport(vib.ProgressAsyncInterface progress, Action<RPC.Result, byte[]> answer)
		{
			var master = ServiceClient.Singleton.appMaster;
			AppCadMirrorClient cad = null;
			lock (ServiceClient.Singleton)
				foreach (var app in ServiceClient.Singleton.apps)
				{
					var c = app as AppCadMirrorClient;
					if (c != null && c.IsConnected) { cad = c; break; }
				}
			if (master == null || cad == null)
			{
				answer(RPC.Result.ErrorAppNotFound, null);
				return;
			}
			// A null progress is replaced by a new RPC.ProgressAsync, so the task always has a
			// progress object to report to.
			cad.rpc.task(cad, "rpcExport", SerializeToBytes(this), answer, progress ?? new RPC.ProgressAsync());
		}
	}
}
