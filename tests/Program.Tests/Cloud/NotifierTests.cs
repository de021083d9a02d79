using System.Linq;
using Xunit;

namespace Program.Tests.Cloud
{
	// The notifier: once an account is logged in, the viewer's notifier client connects to the cloud's notifier (the
	// address region/services gave) and authenticates with its session.
	[Collection("PlayerLoop")]
	public class NotifierTests
	{
		[Fact]
		public void ALoggedInViewerConnectsToTheNotifierAsItsAccount()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");

				for (int i = 0; i < 150 && start.Cloud.Notifier.Actors().Count == 0; i++)
				{
					System.Threading.Thread.Sleep(20);
					UnityEngine.PlayerLoopHost.Run(1);
				}

				Assert.Equal(new[] { "bo@example.org" }, start.Cloud.Notifier.Actors().Select(a => a.Account.Email));
			}
		}
	}
}
