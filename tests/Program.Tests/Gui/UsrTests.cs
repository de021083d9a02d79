/*
 * Writes a last login and a region to the registry, reads them back through a new Usr, then saves
 * with rememberMe off and checks that a fresh Usr gets no login. Afterwards it deletes only the
 * values it wrote, or the whole key if the test created it.
 */
using BribeRo;
using LitJson;
using Microsoft.Win32;
using vim;
using Xunit;

namespace Program.Tests.Gui
{
	// The GUI shares the viewer's last login through the registry (Usr): a remembered login comes back on the next
	// start, a forgotten one does not. Run against the user's registry key (Mono keeps it in a file), restored after.
	public class UsrTests
	{
		[Fact]
		public void RememberedLoginIsRestoredAndForgottenOneIsNot()
		{
			bool existed = Registry.CurrentUser.OpenSubKey(Usr.subKey) != null; // when it is not there, saving makes it
			try
			{
				Usr.setRegistryValue(Usr.keyCloudLastLogin, "ann@example.com");
				// The region is stored as the JSON of a ServerNode.
				Usr.setRegistryValue(Usr.keyCloudLastRegion, JsonMapper.ToJson(new ServerNode { id = "eu-west-1" }));

				var usr = new Usr();
				Assert.False(usr.Restore()); // no ticket stored: known user, not signed in
				Assert.Equal("ann@example.com", usr.login);
				Assert.Equal("eu-west-1", usr.region.id);

				usr.rememberMe = false;
				usr.save();
				var next = new Usr();
				next.Restore();
				Assert.Null(next.login);
			}
			finally
			{
				if (existed)
				{
					using (var key = Registry.CurrentUser.OpenSubKey(Usr.subKey, true))
						foreach (var name in new[] { Usr.keyCloudLastLogin, Usr.keyCloudLastRegion, Usr.keyRememberMe })
							key.DeleteValue(name, false);
				}
				else
					Registry.CurrentUser.DeleteSubKeyTree(Usr.subKey, false);
			}
		}
	}
}
