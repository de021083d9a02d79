using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using vim;

namespace BribeRo
{
	// The account button in each window's corner: the signed-in user (avatar and email) or "Login", greyed when the
	// cloud is unreachable; its menu signs out. The windows call updateProperties when the login or the connection changes.
	public class SignButton : Button
	{
		readonly Image avatar = new Image { Width = 20, Height = 20, Margin = new Thickness(0, 0, 4, 0) };
		readonly TextBlock text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		readonly MenuItem signOut = new MenuItem { Header = "Sign out" };

		public SignButton()
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			panel.Children.Add(avatar);
			panel.Children.Add(text);
			Content = panel;
			ContextMenu = new ContextMenu();
			ContextMenu.Items.Add(signOut);
			signOut.Click += (sender, e) => App.ShareGUI?.usr.Logout();
			Click += (sender, e) => { if (UserInfo.IsLogin) ContextMenu.IsOpen = true; };
			updateProperties();
		}

		public void updateProperties()
		{
			bool online = amazon.lib.Web.LastConnected;
			bool login = UserInfo.IsLogin;
			text.Text = login ? UserInfo.CurrentUserEMail : LocResources.Resources.Login;
			ToolTip = online ? null : LocResources.Resources.Warning_ServerUnreachable;
			Opacity = online ? 1.0 : 0.5;
			signOut.IsEnabled = login;

			avatar.Source = null;
			avatar.Visibility = Visibility.Collapsed;
			if (login && UserInfo.CurrentUser != null && !string.IsNullOrEmpty(UserInfo.CurrentUser.AvatarUrl))
			{
				string path = amazon.lib.Web.CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl, false);
				if (!string.IsNullOrEmpty(path) && File.Exists(path))
				{
					avatar.Source = App.BitmapImageFromFile(path);
					avatar.Visibility = Visibility.Visible;
				}
			}
		}
	}
}
