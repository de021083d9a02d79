using DorviLin;
using Xunit;

namespace Program.Tests.Project
{
	// The progress a service operation reports (RPC.ProgressAsync over vib.ProgressAsyncBase): its message reaches
	// the update, a cancel request reaches the listeners, also one that comes after it.
	public class ProgressTests
	{
		[Fact]
		public void MessageIsReportedAndCancelReachesEveryListener()
		{
			string seen = null;
			var progress = new RPC.ProgressAsync(p => { string m; p.Get(out m); seen = m; }, false);
			progress.post("exporting");
			Assert.Equal("exporting", seen);

			int told = 0;
			progress.AddCancelRequestListener(() => told++);
			progress.CancelRequest();
			progress.CancelRequest();
			Assert.True(progress.isCancelRequest());
			progress.AddCancelRequestListener(() => told++);
			Assert.Equal(2, told);
		}
	}
}
