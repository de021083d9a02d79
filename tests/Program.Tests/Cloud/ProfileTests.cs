using ui.common;
using ui.screens;
using Xunit;

namespace Program.Tests.Cloud
{
	// The profile through the viewer's start against the cloud stand-in: opened from the account menu, its
	// fields show what the cloud holds, and a saved change is what the cloud then holds.
	[Collection("PlayerLoop")]
	public class ProfileTests
	{
		/// <summary>The account menu's item picked with the mouse: the top toolbar's user button folds out the menu, the
		/// item at its place in it.</summary>
		internal static void AccountMenu(AccountToolbarItemsEnum item)
		{
			var menu = UnityEngine.Object.FindObjectOfType<AccountToolbar>().GetComponent<ComboBox>();
			CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "user"));
			UnityEngine.PlayerLoopHost.Run(10);	// it folds out after a moment (ComboBox.ToggleWithDelay)
			Assert.True(menu.Expanded);
			CloudStart.ClickAt(menu.Items.Find((int)item).holder);
		}

		[Fact]
		public void TheProfileShowsTheAccountsNamesAndSavesAChangedOne()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				AccountMenu(AccountToolbarItemsEnum.ItemProfile);

				var profile = UnityEngine.Object.FindObjectOfType<ProfileScreen>();
				Assert.False(profile.Minimized);
				var firstName = (ProfileTextField)CloudStart.Get(profile, "firstNameField");
				Assert.Equal("Bo", firstName.Value);
				Assert.Equal("Lind", ((ProfileTextField)CloudStart.Get(profile, "lastNameField")).Value);
				Assert.Equal("bo@example.org", ((ProfileTextField)CloudStart.Get(profile, "emailField")).Value);

				CloudStart.Type(firstName.text, "Robert");
				CloudStart.ClickAt((Element)CloudStart.Get(profile, "saveProfile"));

				Assert.Equal("Robert", start.Cloud.Store.AccountByEmail("bo@example.org").FirstName);
				Assert.Equal("Robert", vim.UserInfo.CurrentUser.FirstName);
			}
		}

		// A password change with a wrong old password: the cloud refuses it and the profile shows its error.
		[Fact]
		public void AWrongOldPasswordIsRefusedWithTheCloudsError()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				AccountMenu(AccountToolbarItemsEnum.ItemProfile);
				var profile = UnityEngine.Object.FindObjectOfType<ProfileScreen>();
				Assert.False(profile.Minimized);
				var passwordTab = ((System.Collections.Generic.List<iGUIElementController>)CloudStart.Get(CloudStart.Get(profile, "animator"), "switchButtons"))[1];
				CloudStart.ClickAt(passwordTab.container);
				UnityEngine.PlayerLoopHost.Run(10);	// the tab slides in
				CloudStart.Type(((ProfileTextField)CloudStart.Get(profile, "oldPassField")).text, "wrong!");
				CloudStart.Type(((ProfileTextField)CloudStart.Get(profile, "newPassField")).text, "better1");
				CloudStart.Type(((ProfileTextField)CloudStart.Get(profile, "confirmPassField")).text, "better1");

				CloudStart.ClickAt((Element)CloudStart.Get(profile, "saveSecurity"));

				var error = ((Element)CloudStart.Get(profile, "errorPassword")).label;
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => !string.IsNullOrEmpty(error.text), 5000), "no answer from the cloud");
				Assert.Equal("secret", start.Cloud.Store.AccountByEmail("bo@example.org").Password);
				Assert.Equal("Password: wrong password", error.text);
			}
		}
	
		// The avatar: a picture picked through the profile's avatar button (the system's open file dialog) is uploaded
		// when the profile is saved, and the account's avatar is then the cloud's copy of it.
		[Fact]
		public void APictureChosenAsAvatarIsUploadedWhenTheProfileIsSaved()
		{
			using (var start = new CloudStart())
			{
				System.IO.Directory.CreateDirectory(start.ViewerFolder);
				var picture = System.IO.Path.Combine(start.ViewerFolder, "me.png");
				System.IO.File.WriteAllBytes(picture, OnePixelPng);
				var answers = System.IO.Path.Combine(start.ViewerFolder, "dialogs.txt");
				System.IO.File.WriteAllText(answers, picture + "\n");
				System.Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
				try
				{
					start.StartViewer();
					CloudStart.LogIn("bo@example.org", "secret");
					AccountMenu(AccountToolbarItemsEnum.ItemProfile);
					var profile = UnityEngine.Object.FindObjectOfType<ProfileScreen>();

					CloudStart.ClickAt((Element)CloudStart.Get(profile, "changeAvatarBtn"));
					CloudStart.ClickAt((Element)CloudStart.Get(profile, "saveProfile"));

					var account = start.Cloud.Store.AccountByEmail("bo@example.org");
					Assert.NotNull(account.Avatar);
					Assert.Equal(OnePixelPng, System.IO.File.ReadAllBytes(start.Cloud.Store.PublicFile(account.Avatar)));
					Assert.Equal(start.Cloud.Url + "/" + account.Avatar, vim.UserInfo.CurrentUser.AvatarUrl);
				}
				finally
				{
					System.Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
				}
			}
		}

		static readonly byte[] OnePixelPng = System.Convert.FromBase64String(
			"iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
	}
}
