/*
 * Runs a single window as a sequence of question panels, one visible at a time, for sign-in, proxy
 * setup, project and scene choice, export options, progress, the night schedule and error screens.
 * Each show_ method stores the caller's callback in its own answer field, fills that panel's
 * controls and calls showTab with the panel's close handler. A button click or a window close
 * takes the stored callback, clears the field and then invokes it, so each request gets one
 * answer. OnWindowClosing and OnClosed use forceClose and current_close to decide whether a close
 * is allowed and which default answer it sends. Progress updates are posted to the dispatcher, and
 * connection changes are queued through vim.MainThreadActions before any control is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using static DorviLin.RPC;
// using DorviLin.Storage; (no 002 file declares DorviLin.Storage; nothing here needs it)
using vib;
using static vib.Project;
using static vib.Utils;
using amazon.lib;
using static amazon.lib.RevisionControl;
using LocResources;
using vim;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Net;
using DorviLin;
using System.IO;
using System.Text.RegularExpressions;
using Result = amazon.lib.Result; // RPC.Result (using static DorviLin.RPC) and amazon.lib.Result are both in scope
using ProgressAsync = DorviLin.RPC.ProgressAsync; // RPC.ProgressAsync (what callers pass) and vib.ProgressAsync are both in scope

namespace BribeRo
{
	/// <summary>
	/// Interaction logic for MarkersWindow.xaml
	/// </summary>
	public partial class MarkersWindow : Window
	{
		/// <summary>
		/// Selects the status text for the wait panel; every value needs an entry in waitMessages,
		/// or the dictionary indexer in show_wait throws KeyNotFoundException.
		/// </summary>
		public enum WaitMessageId
		{
			RestoreLogin,
			CheckVersion,
			LockProject,
			UpdateProject,
			ConvertProject,
			UpdateViewer,
			LoadMarkers,
			SaveMarkers,
		}

		/// <summary>
		/// The localized strings are read once, when the window instance is constructed, so a later
		/// change of resource culture is not seen by this window.
		/// </summary>
		Dictionary<WaitMessageId, String> waitMessages = new Dictionary<WaitMessageId, string>()
		{
			{ WaitMessageId.RestoreLogin, LocResources.Resources.Status_LoggingIn },
			{ WaitMessageId.CheckVersion, LocResources.Resources.Status_CheckingVersion },
			{ WaitMessageId.LockProject, LocResources.Resources.Status_ProjectLocked },
			{ WaitMessageId.UpdateProject, LocResources.Resources.Status_GettingChanges },
			{ WaitMessageId.ConvertProject, LocResources.Resources.Status_ConvertingProject },
			{ WaitMessageId.UpdateViewer, LocResources.Resources.Status_PushingViewer },
			{ WaitMessageId.LoadMarkers, LocResources.Resources.Status_GettingIssues },
			{ WaitMessageId.SaveMarkers, LocResources.Resources.Status_SavingClashes }
		};

		/// <summary>
		/// Flag bit in ImportLocalLocation.days_of_week, above the seven day bits that show_night
		/// and night_ok_Click use (0x01 Sunday, 0x02 Monday, up to 0x40 Saturday).
		/// </summary>
		public const int night_Active = 0x80; // if this bit is set - the schedule is active

		public class UILicense
		{
			/// <summary>
			/// ToString shows this license's name wherever the wrapper sits in a list control.
			/// </summary>
			public UserInfo.License license;

			public override String ToString()
			{
				return license.name;
			}
		}

		// scene list
		public class UIScene
		{
			/// <summary>
			/// ToString returns the file name of the last entry in item.path, for example a last
			/// path of a folder plus "Plan.dwg" displays as "Plan.dwg"; show_scene matches this
			/// text against the CAD file name.
			/// </summary>
			public Cad item;

			public override string ToString()
			{
				if (item != null)
				{
					return System.IO.Path.GetFileName(item.path[item.path.Count - 1]);
				}
				return base.ToString();
			}
		}

		/// <summary>
		/// Backing collection for scene_list; show_scene clears and refills it each time, and
		/// scene_selected falls back to its first item.
		/// </summary>
		ObservableCollection<UIScene> scene_lst = new ObservableCollection<UIScene>();

		/// <summary>
		/// Set only by close(); it lets OnWindowClosing allow the close and makes wait_WindowClosed
		/// drop the cancel callback instead of calling it.
		/// </summary>
		bool forceClose = false;

		/// <summary>
		/// The panel now shown; showTab collapses it when a different panel replaces it.
		/// </summary>
		FrameworkElement current_tab;
		/// <summary>
		/// Default answer for the current panel, run by OnClosed; while it is null and forceClose
		/// is false, a user close is cancelled.
		/// </summary>
		Action current_close;

		/// <summary>
		/// A connection change is queued to the main thread before refreshing, while a UserInfo
		/// change refreshes the controls directly in the event call.
		/// </summary>
		public MarkersWindow()
		{
			InitializeComponent();

            App.SetWindowIco(this);

			this.Closing += OnWindowClosing;

			amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;
			UserInfo.OnChange += () =>
			{
				updateSignControl();
			};
		}

		public void close()
		{
			// Must be set before Close so OnWindowClosing does not cancel the close.
			forceClose = true;
			this.Close();
		}

		/// <summary>
		/// A user close goes ahead only when the current panel has a close handler; OnClosed then
		/// runs that handler, which sends the panel's default answer.
		/// </summary>
		void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!forceClose)
			{
				if (current_close == null)
				{
					// nothing to answer on close - keep the window opened
					e.Cancel = true;
				}
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			// The App reference to this window is cleared, and current_close runs, only while
			// App.THIS exists.
			if (App.THIS != null)
			{
				App.THIS.markersWindow = null;
				if (current_close != null)
					current_close();
			}

			base.OnClosed(e);
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
		}


		private void Window_Initialized(object sender, EventArgs e)
		{
		}

		private void OnConnectionChanged(bool isConnected)
		{
			// The refresh goes through vim.MainThreadActions instead of touching controls from
			// inside the connection event.
			vim.MainThreadActions.Add(() =>
			{
				updateSignControl();
			});
		}

		public void updateSignControl()
		{
			// Calls updateProperties on the eighteen controls sing0 to sing17.
			sing0.updateProperties();
			sing1.updateProperties();
			sing2.updateProperties();
			sing3.updateProperties();
			sing4.updateProperties();
			sing5.updateProperties();
			sing6.updateProperties();
			sing7.updateProperties();
			sing8.updateProperties();
			sing9.updateProperties();
			sing10.updateProperties();
			sing11.updateProperties();
			sing12.updateProperties();
			sing13.updateProperties();
			sing14.updateProperties();
			sing15.updateProperties();
			sing16.updateProperties();
			sing17.updateProperties();
		}

		/// <summary>
		/// Shows the requested panel, replaces the close handler and collapses the old panel; a
		/// null tab leaves no panel marked current, while the old one is still collapsed.
		/// </summary>
		public void showTab(FrameworkElement tab, Action on_close)
		{
			var hide = current_tab;
			if (tab != null)
			{
				current_tab = tab;
				tab.Visibility = Visibility.Visible;
			}
			else
			{
				current_tab = null;
			}

			// Reset first, so a panel shown without on_close cannot be closed by the user.
			current_close = null;
			if (on_close != null)
			{
				current_close = on_close;
			}

			if (hide != null)
			{
				// Showing the same panel again must not collapse it, because it was made visible
				// just above.
				if (hide != tab)
					hide.Visibility = Visibility.Collapsed;
			}
			// The first showTab call also opens the window and puts it in the taskbar.
			if (!IsVisible)
			{
				Show();
				ShowInTaskbar = true;
			}
		}

		/// <summary>
		/// Drops pending answers without invoking them and cancels a running progress, so a later
		/// window close answers none of the earlier panels; show_error and show_warning call it
		/// first.
		/// </summary>
		void clear()
		{
			wait_cancel_answer = null;
			login_answer = null;
			current_close = null;
			new_or_exist_answer = null;
			new_answer = null;
			convert_answer = null;
			scene_answer = null;
			options_answer = null;
			if (progressa != null)
			{
				progressa.CancelRequest();
				progressa = null;
			}
			night_answer = null;
			region_answer = null;
			lock_answer = null;
			selection_answer = null;
			renew_answer = null;
		}

		private Action wait_cancel_answer = null;
		private bool wait_cancel_enable = false;

		/// <summary>
		/// With cancel_enable false the cancel button is hidden, and a window close no longer
		/// invokes cancel_answer either.
		/// </summary>
		public void show_wait(Action cancel_answer, WaitMessageId msgId, bool cancel_enable = true)
		{
			wait_cancel_answer = cancel_answer;
			wait_cancel_enable = cancel_enable;
			wait_msg.Content = waitMessages[msgId];
			if (cancel_enable)
				wait_cancel.Visibility = Visibility.Visible;
			else
				wait_cancel.Visibility = Visibility.Hidden;

			showTab(tab_wait, wait_WindowClosed);
		}

		private void wait_WindowClosed()
		{
			// A forced close drops the cancel callback silently, so a programmatic close() does
			// not read as a user cancel.
			if (forceClose)
			{
				wait_cancel_answer = null;
				return;
			}
			if (wait_cancel_answer != null && wait_cancel_enable)
			{
				// The callback is copied and the field cleared before the call, so a second click
				// or close cannot answer twice, and a callback that opens another panel can set a
				// new answer without it being wiped.
				var tmp_answer = wait_cancel_answer;
				wait_cancel_answer = null;
				tmp_answer();
			}
		}

		private void wait_cancel_Click(object sender, RoutedEventArgs e)
		{
			if (wait_cancel_answer != null && wait_cancel_enable)
			{
				var tmp_answer = wait_cancel_answer;
				wait_cancel_answer = null;
				tmp_answer();
			}
		}

		private Action<bool> login_answer = null;

		/// <summary>
		/// Fills both the sign-in and proxy fields, then shows their shared panel; the answer tells
		/// whether the user is logged in when the panel ends.
		/// </summary>
		public void show_login(Action<bool> answer)
		{
			login_answer = answer;
			loginInit();
			proxyInit();

			showTab(tab_login_proxy, login_WindowClosed);
		}

		private void login_WindowClosed()
		{
			if (login_answer != null)
			{
				var tmp_answer = login_answer;
				login_answer = null;
				// Answers with the live login state, so a close after a successful sign-in still
				// reports true.
				tmp_answer(App.ShareGUI.usr.IsLogin());
			}
		}

		private void login_end()
		{
			login_WindowClosed();
		}

		/// <summary>
		/// Server list from loginInit; region_list item 0 is AutoDetect, so list index i maps to
		/// nodes[i - 1].
		/// </summary>
		vim.ServerNodes login_nodes = null;

		/// <summary>
		/// In enterprise mode the external links are hidden and "remember me" is forced on and
		/// hidden.
		/// </summary>
		private void loginInit()
		{
			Usr v = App.ShareGUI.usr;
			login.Text = v.login;
			remember.IsChecked = v.rememberMe;
			if (vim.HostApp.IsEnterprise)
			{
				login_label.Text = LocResources.Resources.Login;
				forgot_link.Visibility = System.Windows.Visibility.Collapsed;
				not_member.Visibility = System.Windows.Visibility.Collapsed;
				sign_link.Visibility = System.Windows.Visibility.Collapsed;
				remember.IsChecked = true;
				remember.Visibility = System.Windows.Visibility.Hidden;
			}

			// Rebuilt on every call: AutoDetect first, then one localized region name per server
			// node, in node order.
			region_list.Items.Clear();
			region_list.Items.Add(LocResources.Resources.AutoDetect);
			region_list.SelectedIndex = 0;
			login_nodes = null;
			amazon.lib.Web.GetServersList(out login_nodes);
			if (login_nodes != null && login_nodes.nodes != null)
			{
				foreach (ServerNode v2 in login_nodes.nodes)
				{
					region_list.Items.Add(regionI18N(v2.id));
				}
			}
		}

		private void forgot_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// These links open only outside enterprise mode, where loginInit also leaves them
			// visible.
			if (!vim.HostApp.IsEnterprise)
				System.Diagnostics.Process.Start("http://portal.example/user/forgot");
		}

		private void sign_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (!vim.HostApp.IsEnterprise)
				System.Diagnostics.Process.Start("http://www.portal.example/user/register");
		}

		/// <summary>
		/// Chooses the server node from the region list, validates the fields, signs in, and either
		/// ends the panel or shows a message mapped from the result code.
		/// </summary>
		private void sign_in_Click(object sender, RoutedEventArgs e)
		{
			vim.ServerNode node = null;
			if (login_nodes != null)
			{
				// Example: index 0 takes login_nodes.auto, index 2 takes nodes[1]; if the server
				// list could not be read, node stays null.
				if (region_list.SelectedIndex == 0) // autodetect
				{
					node = login_nodes.auto;
				}
				else
				{
					node = login_nodes.nodes[region_list.SelectedIndex - 1];
				}
			}

			ResultInfo v = ResultInfo.Ok;

			// Blank login or password skips the server call and yields InvalidParameter, which the
			// mapping below shows as Error_Internal.
			if (String.IsNullOrWhiteSpace(login.Text) || String.IsNullOrWhiteSpace(password.Password))
			{
				v = new ResultInfo(Result.InvalidParameter);
			}
			else
			{
				v = App.ShareGUI.usr.Login(this, login.Text, password.Password, node, remember.IsChecked == true);
			}

			if (v.IsOk)
			{
				this.login_end();
			}
			else
			{
				var err = v.res;
				String msg = String.Empty;
				DorviLin.SLog.Write("Login error: {0}", v.ToString());

				// Connection failures add a proxy hint only while a proxy is on; any result code
				// not listed falls through to Error_Internal.
				if (err == Result.TryAgain || err == Result.ConnectionReset)
				{
					msg = LocResources.Resources.Warning_ServerUnreachable;
					if (amazon.lib.Web.ProxySettings.IsOn)
						msg += " " + LocResources.Resources.PleaseCheckProxy;
				}
				else if (err == Result.ItemNotFound || err == Result.AccessDenied)
				{
					msg = LocResources.Resources.Error_IncorrectLogin;
				}
				else if (err == Result.OldVersion)
				{
					msg = LocResources.Resources.InstallNewVersion;
				}
				else if (err == Result.InternalError)
				{
					msg = LocResources.Resources.Error_Internal;
				}
				else if (err == Result.NotConfirmedRegistration)
				{
					msg = LocResources.Resources.Error_RegistrationNotConfirmed;
				}
				else
				{
					msg = LocResources.Resources.Error_Internal;
				}

				login_error.Text = msg;
			}
		}

		/// <summary>
		/// Loads saved proxy settings into the form; UseSystem always starts unchecked, and
		/// UpdateEnable then brings the enabled states into line.
		/// </summary>
		private void proxyInit()
		{
			ProxySetting prx = GlobalConfig.GetProxySettings();
			UseProxy.IsChecked = prx.IsOn;
			UseSystem.IsChecked = false;
			Address.Text = prx.host;
			Port.Text = prx.port.ToString();
			Username.Text = prx.UserName;
			Password.Password = prx.Password;
			UpdateEnable();
		}

		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
		{
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
			// Rejects typed text with any non-digit: "80" is accepted, "8a" is blocked.
			e.Handled = regex.IsMatch(e.Text);
		}

		/// <summary>
		/// With UseProxy off, every proxy field is disabled; with UseSystem on, address and port
		/// are disabled because proxy_Apply reads them from the system proxy.
		/// </summary>
		private void UpdateEnable()
		{
			bool en = UseProxy.IsChecked == true;
			bool use_sys = UseSystem.IsChecked == true;

			UseSystem.IsEnabled = en;
			Address.IsEnabled = en && !use_sys;
			lAddress.IsEnabled = en && !use_sys;
			Port.IsEnabled = en && !use_sys;
			lPort.IsEnabled = en && !use_sys;
			Username.IsEnabled = en;
			lUsername.IsEnabled = en;
			Password.IsEnabled = en;
			lPassword.IsEnabled = en;
		}

		private void UseProxy_Checked(object sender, RoutedEventArgs e)
		{
			UpdateEnable();
		}

		private void UseProxy_Unchecked(object sender, RoutedEventArgs e)
		{
			UpdateEnable();
		}

		private void UseSystem_Checked(object sender, RoutedEventArgs e)
		{
			UpdateEnable();
		}

		private void UseSystem_Unchecked(object sender, RoutedEventArgs e)
		{
			UpdateEnable();
		}

		private void proxy_Click(object sender, RoutedEventArgs e)
		{
			proxy_Apply();
		}

		/// <summary>
		/// When true, a successful connection check closes the window even without a login.
		/// </summary>
		bool onlyProxy = false;

		/// <summary>
		/// Turns the proxy off and checks the connection with the window disabled during the call;
		/// on success the window closes if the user is logged in, or else moves to the login tab.
		/// </summary>
		void noProxyApply()
		{
			this.IsEnabled = false;
			amazon.lib.Web.TurnProxyOff();
			this.IsEnabled = true;

			if (amazon.lib.Web.LastConnected)
			{
				if (onlyProxy)
				{
					close();
				}
				else if (App.ShareGUI.usr.IsLogin())
				{
					close();
				}
				else
				{
					tabs.SelectedItem = tab_login;
				}
			}
			else
			{
				System.Windows.MessageBox.Show(LocResources.Resources.Warning_ServerUnreachable, LocResources.Resources.Warning);
			}
		}

		/// <summary>
		/// Same flow as noProxyApply, but installs the given settings and runs ApplyChangesAndCheck
		/// first; a failure shows a different warning.
		/// </summary>
		void proxyApply(ProxySetting set)
		{
			this.IsEnabled = false;
			amazon.lib.Web.ProxySettings = set;
			amazon.lib.Web.ApplyChangesAndCheck(null);
			this.IsEnabled = true;

			if (amazon.lib.Web.LastConnected)
			{
				if (onlyProxy)
				{
					close();
				}
				else if (App.ShareGUI.usr.IsLogin())
				{
					close();
				}
				else
				{
					tabs.SelectedItem = tab_login;
				}
			}
			else
			{
				System.Windows.MessageBox.Show(LocResources.Resources.Warning_FailedToConnectToCloud, LocResources.Resources.Warning);
			}
		}

		/// <summary>
		/// Builds proxy settings from the form, then either applies them, resolves the system proxy
		/// for the service domain, or turns the proxy off.
		/// </summary>
		void proxy_Apply()
		{
			ProxySetting ps = new ProxySetting
			{
				IsOn = UseProxy.IsChecked == true,
				host = Address.Text,
				UserName = Username.Text,
				Password = Password.Password
			};

			// An unparsable port leaves ps.port at 0, because int.TryParse sets its out value to 0
			// on failure.
			int.TryParse(Port.Text, out ps.port);

			if (ps.IsOn)
			{
				if (UseSystem.IsChecked == true)
				{
					try
					{
						IWebProxy proxy = WebRequest.GetSystemWebProxy();
						var uri = new Uri(amazon.lib.Web.EvvirelDomain);
						Uri proxyUri = proxy.GetProxy(uri);
						// IWebProxy.GetProxy returns the destination itself when the system
						// bypasses the proxy for it, so an equal Uri means "no proxy" and is
						// handled by noProxyApply.
						if (proxyUri != uri)
						{
							ps.host = proxyUri.Host;
							ps.port = proxyUri.Port;
							ps.UserName = null;
							ps.Password = null;
							proxyApply(ps);
						}
						else
							noProxyApply();
					}
					catch (Exception exx)
					{
						System.Windows.MessageBox.Show(exx.Message, LocResources.Resources.Error);
					}
				}
				else
				{
					proxyApply(ps);
				}
			}
			else
			{
				noProxyApply();
			}
		}

		private Action<bool?> new_or_exist_answer = null;

		/// <summary>
		/// Starts with "new" checked; the answer is true for new, false for existing and null when
		/// the window is closed.
		/// </summary>
		public void show_new_or_exist(Action<bool?> answer)
		{
			new_or_exist_answer = answer;
			new_or_exist_new.IsChecked = true;

			showTab(tab_new_or_exist, new_or_exist_WindowClosed);
		}

		private void new_or_exist_ok_Click(object sender, EventArgs e)
		{
			if (new_or_exist_answer != null)
			{
				var v = new_or_exist_answer;
				new_or_exist_answer = null;
				if (v != null)
				{
					if (new_or_exist_new.IsChecked == true)
					{
						v(true);
					}
					else
					{
						v(false);
					}
				}
			}
		}

		private void new_or_exist_WindowClosed()
		{
			if (new_or_exist_answer != null)
			{
				var v = new_or_exist_answer;
				new_or_exist_answer = null;
				v(null);
			}
		}

		private Action<CreateProjectParams, bool> new_answer = null;

		/// <summary>
		/// Focus is set after showTab because a collapsed element cannot take keyboard focus.
		/// </summary>
		public void show_new(string project_name, Action<CreateProjectParams, bool> answer)
		{
			new_answer = answer;
			new_text_name.Text = project_name;
			new_text_name.Focusable = true;

			showTab(tab_new, new_WindowClosed);

			Keyboard.Focus(new_text_name);
		}

		/// <summary>
		/// Answer pairs here: close gives (null, false), Next gives (params, false), Back gives
		/// (null, true).
		/// </summary>
		private void new_WindowClosed()
		{
			if (new_answer != null)
			{
				var v = new_answer;
				new_answer = null;
				v(null, false);
			}
		}

		private void new_next_Click(object sender, RoutedEventArgs e)
		{
			if (new_answer != null)
			{
				// An empty name keeps the panel open with the callback still pending.
				if (String.IsNullOrEmpty(new_text_name.Text))
					return;

				var req = new CreateProjectParams
				{
					name = new_text_name.Text,
					is_cloud = false,
					shared_location_path = null
				};

				var v = new_answer;
				new_answer = null;
				v(req, false);
			}
		}

		private void new_back_Click(object sender, RoutedEventArgs e)
		{
			if (new_answer != null)
			{
				var v = new_answer;
				new_answer = null;
				v(null, true);
			}
		}

		private Action<bool, bool> convert_answer = null;

		/// <summary>
		/// Answer is (proceed, back): Next gives (true, false), Back gives (false, true), close
		/// gives (false, false).
		/// </summary>
		public void show_convert(Action<bool, bool> answer)
		{
			convert_answer = answer;

			showTab(tab_convert, convert_WindowClosed);
		}

		private void convert_back_Click(object sender, EventArgs e)
		{
			if (convert_answer != null)
			{
				var v = convert_answer;
				convert_answer = null;
				v(false, true);
			}
		}

		private void convert_next_Click(object sender, EventArgs e)
		{
			if (convert_answer != null)
			{
				var v = convert_answer;
				convert_answer = null;
				v(true, false);
			}
		}

		private void convert_WindowClosed()
		{
			if (convert_answer != null)
			{
				var v = convert_answer;
				convert_answer = null;
				v(false, false);
			}
		}

		private Action<bool> error_renew_answer = null;

		/// <summary>
		/// OK answers true and a window close answers false.
		/// </summary>
		public void show_error_renew(String message, Action<bool> answer)
		{
			error_renew_answer = answer;
			error_renew_info.Text = message;

			showTab(tab_error_renew, error_renew_WindowClosed);
		}

		private void error_renew_ok_Click(object sender, EventArgs e)
		{
			if (error_renew_answer != null)
			{
				var v = error_renew_answer;
				error_renew_answer = null;
				v(true);
			}
		}

		private void error_renew_WindowClosed()
		{
			if (error_renew_answer != null)
			{
				var v = error_renew_answer;
				error_renew_answer = null;
				v(false);
			}
		}

		private Action<bool, Cad, bool> scene_answer = null;

		/// <summary>
		/// Lists the scenes and preselects the one whose file name matches cad_file_path, ignoring
		/// case; example: a path ending "plan.dwg" selects an item showing "Plan.dwg" and checks
		/// "existing".
		/// </summary>
		public void show_scene(List<Cad> cads, String cad_file_path, Action<bool, Cad, bool> answer)
		{
			var cad_name = System.IO.Path.GetFileName(cad_file_path);

			scene_answer = answer;
			scene_lst.Clear();
			scene_list.ItemsSource = scene_lst;
			int m = -1;
			foreach (var cad in cads)
			{
				var itm = new UIScene { item = cad };
				// The m < 0 test keeps the first match when several scenes share the name.
				if (m < 0 && String.Equals(itm.ToString(), cad_name, StringComparison.InvariantCultureIgnoreCase))
				{
					m = scene_lst.Count;
				}
				scene_lst.Add(itm);
			}
			// With no match the first entry is selected, but "new" is checked, so scene_selected
			// returns null.
			if (m < 0)
			{
				scene_list.SelectedIndex = 0;
				scene_new.IsChecked = true;
				scene_exist.IsChecked = false;
			}
			else
			{

				scene_list.SelectedIndex = m;
				scene_exist.IsChecked = true;
				scene_new.IsChecked = false;
			}
			showTab(tab_scene, scene_WindowClosed);
		}

		/// <summary>
		/// Returns null for "new scene"; otherwise the selected item, or the first list item when
		/// nothing is selected.
		/// </summary>
		Cad scene_selected()
		{
			if (scene_new.IsChecked == true)
				return null;

			UIScene itm = scene_list.SelectedItem as UIScene;
			if (itm != null)
			{
				return itm.item;
			}
			return scene_lst[0].item;
		}

		/// <summary>
		/// Next answers (true, scene, false), Back answers (true, null, true) and close answers
		/// (false, scene, false).
		/// </summary>
		private void scene_next_Click(object sender, EventArgs e)
		{
			if (scene_answer != null)
			{
				var v = scene_answer;
				scene_answer = null;
				v(true, scene_selected(), false);
			}
		}

		private void scene_back_Click(object sender, EventArgs e)
		{
			if (scene_answer != null)
			{
				var v = scene_answer;
				scene_answer = null;
				v(true, null, true);
			}
		}

		private void scene_WindowClosed()
		{
			if (scene_answer != null)
			{
				var v = scene_answer;
				scene_answer = null;
				v(false, scene_selected(), false);
			}
		}

		private Action<bool, ExportParams, bool> options_answer = null;

		/// <summary>
		/// Keeps exportParams and mirrors its flags into checkboxes; options the host plugin cannot
		/// use are collapsed, but their values are still read back in options_read_exportParams.
		/// </summary>
		public void show_options(HostApp.Id cadHostId, String exportTo, ExportParams exportParams, Action<bool, ExportParams, bool> answer)
		{
			options_answer = answer;
			this.exportParams = exportParams;
			this.options_project_name.Text = exportTo;
			options_model3d.IsChecked = exportParams.model3d;
			options_render_appearance.IsChecked = exportParams.render_appearance;
			options_sheets.IsChecked = exportParams.sheets;
			options_views.IsChecked = exportParams.views;

			if (HostApp.IsPluginSupportRenderAppearence(cadHostId))
				options_render_appearance.Visibility = System.Windows.Visibility.Visible;
			else
				options_render_appearance.Visibility = System.Windows.Visibility.Collapsed;

			if (HostApp.IsPluginSupportSheets(cadHostId))
				options_sheets.Visibility = System.Windows.Visibility.Visible;
			else
				options_sheets.Visibility = System.Windows.Visibility.Collapsed;

			if (HostApp.IsPluginSupportViewpoints(cadHostId))
				options_views.Visibility = System.Windows.Visibility.Visible;
			else
				options_views.Visibility = System.Windows.Visibility.Collapsed;

			showTab(tab_options, options_WindowClosed);
		}

		/// <summary>
		/// Writes all four checkbox states back into the stored exportParams, including those of
		/// collapsed options.
		/// </summary>
		void options_read_exportParams()
		{
			exportParams.model3d = options_model3d.IsChecked == true;
			exportParams.render_appearance = options_render_appearance.IsChecked == true;
			exportParams.sheets = options_sheets.IsChecked == true;
			exportParams.views = options_views.IsChecked == true;
		}

		private void options_button_ok_Click(object sender, EventArgs e)
		{
			if (options_answer != null)
			{
				var v = options_answer;
				options_answer = null;
				options_read_exportParams();
				v(true, exportParams, false);
			}
		}

		/// <summary>
		/// "Change" answers (true, null, true) without reading the checkboxes.
		/// </summary>
		private void options_button_change_Click(object sender, EventArgs e)
		{
			if (options_answer != null)
			{
				var v = options_answer;
				options_answer = null;
				v(true, null, true);
			}
		}

		/// <summary>
		/// A close still reads the checkboxes and answers (false, params, false).
		/// </summary>
		private void options_WindowClosed()
		{
			if (options_answer != null)
			{
				var v = options_answer;
				options_answer = null;
				options_read_exportParams();
				v(false, exportParams, false);
			}
		}

		ExportParams exportParams;
		ProgressAsync progressa = null;

		/// <summary>
		/// Posts to the dispatcher and reads the progressa field when the posted code runs, so
		/// updates that arrive after cancel (field null) are ignored.
		/// </summary>
		void OnUpdate(ProgressAsyncInterface _progressa)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
			{
				if (progressa != null)
				{
					string msg;
					float f = progressa.Get(out msg);
					// Redraws only when the fraction moves by more than 0.01 or the message
					// changes; progress_prev starts at -1, so the first update always passes.
					if (Math.Abs(progress_prev - f) > 0.01 || progress_prev_msg != msg)
					{
						progress_prev_msg = msg;
						progress_prev = f;
						if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.Progress))
							DorviLin.SLog.Write("progress: {0} '{1}'", f, msg);
						if (f < 0)
							f = 0;
						if (f > 1)
							f = 1;
						// Maps the clamped fraction into this stage's part of the bar; example:
						// offset 0.5, scale 0.5 and f 0.4 give 0.7, shown as 70 percent.
						f = progress_offset + f * progress_scale;
						progress_progress.Value = f;
						progress_info.Text = msg;
						int prc = (int)(f * 100.0);
						progress_percent.Text = String.Format(LocResources.Resources.Export_Progress, prc);
					}
				}
			}));
		}

		float progress_offset = 0;
		/// <summary>
		/// Starts at 0, so until set_progress is called every update draws the bar at the offset,
		/// which is also 0.
		/// </summary>
		float progress_scale = 0;

		float progress_prev = -1;
		String progress_prev_msg = null;

		/// <summary>
		/// Resets the redraw filter and subscribes OnUpdate; cancel or close removes the
		/// subscription.
		/// </summary>
		public void show_progress(ProgressAsync progressa)
		{
			progress_prev = -1;
			progress_prev_msg = null;
			this.progressa = progressa;
			progressa.update += OnUpdate;
			showTab(tab_progress, progress_WindowClosed);
		}

		public void set_progress(float offset, float scale)
		{
			progress_offset = offset;
			progress_scale = scale;
		}

		/// <summary>
		/// Requests cancel, unsubscribes and drops the reference; a second click finds null and
		/// does nothing.
		/// </summary>
		private void progress_cancel_Click(object sender, RoutedEventArgs e)
		{
			if (progressa != null)
			{
				progressa.CancelRequest();
				progressa.update -= OnUpdate;
				progressa = null;
			}
		}

		private void progress_WindowClosed()
		{
			if (progressa != null)
			{
				progress_cancel_Click(null, null);
			}
		}

		ImportLocalLocation night_params;
		private Action<ImportLocalLocation> night_answer = null;

		/// <summary>
		/// Decodes the schedule into the form: the active bit picks on or off, the day bits set the
		/// day checkboxes, and time_of_day (TimeSpan ticks) becomes a 12-hour time with AM or PM.
		/// </summary>
		public void show_night(vim.HostApp.Id cadHostId, ImportLocalLocation night_params, bool isLocal, List<String> listViews, Action<ImportLocalLocation> answer)
		{
			top_grid.Height = 530;

			if (cadHostId == vim.HostApp.Id.rebuild)
			{
				// Hidden rather than Collapsed, so the view controls keep their layout space.
				night_label_view.Visibility = System.Windows.Visibility.Hidden;
				night_views.Visibility = System.Windows.Visibility.Hidden;
			}

			night_answer = answer;
			this.night_params = night_params;

			if ((night_params.days_of_week & night_Active) != 0)
			{
				night_on.IsChecked = true;
				night_off.IsChecked = false;
			}
			else
			{
				night_on.IsChecked = false;
				night_off.IsChecked = true;
			}

			ExportParams p = night_params.export_params;

			night_3d.IsChecked = p.model3d;
			night_render.IsChecked = p.render_appearance;
			night_sheets.IsChecked = p.sheets;
			night_view.IsChecked = p.views;

			if (HostApp.IsPluginSupportRenderAppearence(cadHostId))
				night_render.Visibility = System.Windows.Visibility.Visible;
			else
				night_render.Visibility = System.Windows.Visibility.Collapsed;

			if (HostApp.IsPluginSupportSheets(cadHostId))
				night_sheets.Visibility = System.Windows.Visibility.Visible;
			else
				night_sheets.Visibility = System.Windows.Visibility.Collapsed;

			if (HostApp.IsPluginSupportViewpoints(cadHostId))
				night_view.Visibility = System.Windows.Visibility.Visible;
			else
				night_view.Visibility = System.Windows.Visibility.Collapsed;

			night_cloud.IsChecked = night_params.commit;
			if (isLocal)
			{
				night_cloud.Visibility = System.Windows.Visibility.Collapsed;
			}

			night_mon.IsChecked = (night_params.days_of_week & 0x02) != 0;
			night_tue.IsChecked = (night_params.days_of_week & 0x04) != 0;
			night_wed.IsChecked = (night_params.days_of_week & 0x08) != 0;
			night_thu.IsChecked = (night_params.days_of_week & 0x10) != 0;
			night_fri.IsChecked = (night_params.days_of_week & 0x20) != 0;
			night_sat.IsChecked = (night_params.days_of_week & 0x40) != 0;
			night_sun.IsChecked = (night_params.days_of_week & 0x01) != 0;

			// Example: 13:05 gives h 13, so PM is shown and h becomes 1; 0:30 stays AM and h 0 is
			// shown as 12.
			var time = new TimeSpan(night_params.time_of_day);
			night_m.Text = time.Minutes.ToString();
			int h = time.Hours;
			if (h < 12)
			{
				night_am.Visibility = System.Windows.Visibility.Visible;
				night_pm.Visibility = System.Windows.Visibility.Collapsed;
			}
			else
			{
				night_am.Visibility = System.Windows.Visibility.Collapsed;
				night_pm.Visibility = System.Windows.Visibility.Visible;
				h -= 12;
			}
			if (h == 0)
				h = 12;
			night_h.Text = h.ToString();

			// vi records the last view whose name matches vs, ignoring case; without a match the
			// first view is selected.
			int vn = 0, vi = -1;
			String vs = p.night_view;
			// An empty saved view falls back to a fixed default name, so a view with that name is
			// preselected when present.
			if (String.IsNullOrEmpty(vs))
				vs = "evvirel scheduler";
			night_views.Items.Clear();
			if (listViews != null)
			{
				foreach (var v in listViews)
				{
					night_views.Items.Add(v);
					if (String.Compare(v, vs, true) == 0)
						vi = vn;
					++vn;
				}

				if (vi >= 0)
				{
					night_views.SelectedIndex = vi;
				}
				else if (listViews.Count > 0)
				{
					night_views.SelectedIndex = 0;
				}
			}

			showTab(tab_night, night_WindowClosed);
		}

		/// <summary>
		/// Encodes the form back into night_params and answers with it, recording a statistic only
		/// when the schedule goes from off to on.
		/// </summary>
		private void night_ok_Click(object sender, RoutedEventArgs e)
		{
			if (night_answer != null)
			{
				var v = night_answer;
				night_answer = null;
				// Checked before the active bit is rewritten below, so the old state is still
				// known.
				if ((night_params.days_of_week & night_Active) == 0) // if off
				{
					if (night_on.IsChecked == true) // switched off to on
					{
						var dict = new Dictionary<string, string>();
						dict.Add("initiator", "exporter");
						Statistic.Add(StatActionType.ScheduleEnable, 0, dict);
					}
				}

				if (night_on.IsChecked == true)
				{
					night_params.days_of_week |= night_Active;
				}
				else
				{
					night_params.days_of_week &= ~night_Active;
				}

				var p = night_params.export_params;
				p.model3d = night_3d.IsChecked == true;
				p.render_appearance = night_render.IsChecked == true;
				p.sheets = night_sheets.IsChecked == true;
				p.views = night_view.IsChecked == true;
				night_params.commit = night_cloud.IsChecked == true;

				// Each day sets or clears its own bit, the same mapping show_night decodes (Sunday
				// 0x01 up to Saturday 0x40).
				if (night_mon.IsChecked == true)
				{
					night_params.days_of_week |= 0x02;
				}
				else
				{
					night_params.days_of_week &= ~0x02;
				}

				if (night_tue.IsChecked == true)
				{
					night_params.days_of_week |= 0x04;
				}
				else
				{
					night_params.days_of_week &= ~0x04;
				}

				if (night_wed.IsChecked == true)
				{
					night_params.days_of_week |= 0x08;
				}
				else
				{
					night_params.days_of_week &= ~0x08;
				}

				if (night_thu.IsChecked == true)
				{
					night_params.days_of_week |= 0x10;
				}
				else
				{
					night_params.days_of_week &= ~0x10;
				}

				if (night_fri.IsChecked == true)
				{
					night_params.days_of_week |= 0x20;
				}
				else
				{
					night_params.days_of_week &= ~0x20;
				}

				if (night_sat.IsChecked == true)
				{
					night_params.days_of_week |= 0x40;
				}
				else
				{
					night_params.days_of_week &= ~0x40;
				}

				if (night_sun.IsChecked == true)
				{
					night_params.days_of_week |= 0x01;
				}
				else
				{
					night_params.days_of_week &= ~0x01;
				}

				{
					// Hour is clamped to 1 to 12, 12 becomes 0, and PM adds 12; examples: 12 AM
					// gives 0:00, 12 PM gives 12:00, 7 PM gives 19:00, unparsable text gives 1.
					int h = 0;
					int.TryParse(night_h.Text, out h);
					if (h < 1)
						h = 1;
					if (h > 12)
						h = 12;
					if (h == 12)
						h = 0;
					if (night_pm.Visibility == System.Windows.Visibility.Visible)
						h += 12;
					int m = 0;
					int.TryParse(night_m.Text, out m);
					if (m < 0)
						m = 0;
					if (m > 59)
						m = 59;
					var time = new TimeSpan(h, m, 0);
					night_params.time_of_day = time.Ticks;
				}

				// Stays null when the list is empty or nothing is selected.
				p.night_view = null;
				if (night_views.Items.Count > 0 && night_views.SelectedIndex >= 0)
					p.night_view = night_views.Items[night_views.SelectedIndex] as String;

				v(night_params);
			}
		}

		/// <summary>
		/// Closing saves like OK: the schedule is answered with the form's current values, as this
		/// panel has no cancel answer.
		/// </summary>
		private void night_WindowClosed()
		{
			night_ok_Click(null, null);
		}

		/// <summary>
		/// Undoes any edit that leaves the text outside 1 to 12 by removing the text the change
		/// inserted; example: "1" plus a typed "5" gives "15", which reverts to "1"; blank text is
		/// allowed while editing.
		/// </summary>
		private void night_h_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox v = sender as TextBox;
			int i = -1;
			if (String.IsNullOrWhiteSpace(v.Text))
				return;
			bool b = int.TryParse(v.Text, out i);
			if (b)
			{
				if (i < 1 || i > 12)
					b = false;
			}
			if (!b)
			{
				var pos = e.Changes.ElementAt(0);
				int removedLen = pos.AddedLength;
				int offset = pos.Offset;
				v.Text = v.Text.Remove(offset, removedLen);
			}
		}

		/// <summary>
		/// On leaving the field, blank or invalid text becomes "12".
		/// </summary>
		private void night_h_LostFocus(object sender, RoutedEventArgs e)
		{
			int i = -1;
			bool b = int.TryParse(night_h.Text, out i);
			if (b)
			{
				if (i < 1 || i > 12)
					b = false;
			}
			if (!b)
				night_h.Text = "12";
		}

		/// <summary>
		/// Same undo rule as the hour field, with a range of 0 to 59.
		/// </summary>
		private void night_m_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox v = sender as TextBox;
			int i = -1;
			if (String.IsNullOrWhiteSpace(v.Text))
				return;
			bool b = int.TryParse(v.Text, out i);
			if (b)
			{
				if (i < 0 || i > 59)
					b = false;
			}
			if (!b)
			{
				var pos = e.Changes.ElementAt(0);
				int removedLen = pos.AddedLength;
				int offset = pos.Offset;
				v.Text = v.Text.Remove(offset, removedLen);
			}
		}

		/// <summary>
		/// On leaving the field, blank or invalid text becomes "0".
		/// </summary>
		private void night_m_LostFocus(object sender, RoutedEventArgs e)
		{
			int i = -1;
			bool b = int.TryParse(night_m.Text, out i);
			if (b)
			{
				if (i < 0 || i > 59)
					b = false;
			}
			if (!b)
				night_m.Text = "0";
		}

		/// <summary>
		/// AM or PM is stored only as which label is visible, and night_ok_Click reads it from
		/// there; clicking the shown label swaps to the other.
		/// </summary>
		private void night_am_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			night_am.Visibility = System.Windows.Visibility.Collapsed;
			night_pm.Visibility = System.Windows.Visibility.Visible;
		}

		private void night_pm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			night_am.Visibility = System.Windows.Visibility.Visible;
			night_pm.Visibility = System.Windows.Visibility.Collapsed;
		}

		String regionI18N(String regin_key)
		{
			// Resource keys use underscores, so a region id such as "eu-west" looks up "eu_west";
			// ResourceManager.GetString returns null for a missing key.
			String key = regin_key.Replace('-', '_');
			return LocResources.Resources.ResourceManager.GetString(key);
		}

		private Action<bool> region_answer = null;

		/// <summary>
		/// Unlink answers true; OK and close answer false.
		/// </summary>
		public void show_region(String prjRegion, String loginRegion, Action<bool> answer)
		{
			region_msg1.Text = String.Format(LocResources.Resources.ExportRegionMismatch1, regionI18N(prjRegion), regionI18N(loginRegion));
			region_msg2.Text = String.Format(LocResources.Resources.ExportRegionMismatch2, regionI18N(prjRegion));

			region_answer = answer;
			showTab(tab_region, region_WindowClosed);
		}

		private void region_unlink_Click(object sender, EventArgs e)
		{
			if (region_answer != null)
			{
				var v = region_answer;
				region_answer = null;
				v(true);
			}
		}

		private void region_ok_Click(object sender, EventArgs e)
		{
			if (region_answer != null)
			{
				var v = region_answer;
				region_answer = null;
				v(false);
			}
		}

		private void region_WindowClosed()
		{
			if (region_answer != null)
			{
				var v = region_answer;
				region_answer = null;
				v(false);
			}
		}

		private Action<bool> lock_answer = null;
		private String lock_folder = null;

		private String lockHostId;

		/// <summary>
		/// Holds the handler instance so _eventOnLockHost can remove the same delegate it was added
		/// with.
		/// </summary>
		private Action<string, string, int> eventOnLockHost = null;

		/// <summary>
		/// Ignores the event arguments and rechecks the stored host id and folder; once the lock is
		/// gone, it unsubscribes and queues answer(true) on the main thread, unless cancel or close
		/// has already answered.
		/// </summary>
		void _eventOnLockHost(string _lockHostId, string folder, int peer_id)
		{
			Action act = null;
			if (!App.ShareGUI.appShare.IsLockHost(lockHostId, lock_folder))
			{
				App.ShareGUI.appShare.eventOnLockHost -= eventOnLockHost;
				if (act == null)
				{
					act = delegate()
					{
						if (lock_answer != null)
						{
							var v = lock_answer;
							lock_answer = null;
							v(true);
						}
					};
				}
				MainThreadActions.Add(act);
			}
		}

		/// <summary>
		/// Waits for the project lock to be released, answering true when it is and false on cancel
		/// or close.
		/// </summary>
		public void show_lock(ProjectReference projectReference, String lockHostId, Action<bool> answer)
		{
			lock_answer = answer;
			lock_folder = App.ShareGUI.projectFolder(projectReference);
			this.lockHostId = lockHostId;

			eventOnLockHost = _eventOnLockHost;
			App.ShareGUI.appShare.eventOnLockHost += eventOnLockHost;

			showTab(tab_lock, lock_WindowClosed);
		}

		private void lock_cancel_Click(object sender, EventArgs e)
		{
			if (lock_answer != null)
			{
				var v = lock_answer;
				lock_answer = null;
				v(false);
			}
		}

		private void lock_WindowClosed()
		{
			if (lock_answer != null)
			{
				var v = lock_answer;
				lock_answer = null;
				v(false);
			}
		}

		private Action<bool, bool> selection_answer = null;

		/// <summary>
		/// "Selection" answers (true, true), "all" answers (true, false) and close answers (false,
		/// false).
		/// </summary>
		public void show_selection(Action<bool, bool> answer)
		{
			selection_answer = answer;
			showTab(tab_selection, selection_WindowClosed);
		}

		private void selection_select_Click(object sender, EventArgs e)
		{
			if (selection_answer != null)
			{
				var v = selection_answer;
				selection_answer = null;
				v(true, true);
			}
		}

		private void selection_all_Click(object sender, EventArgs e)
		{
			if (selection_answer != null)
			{
				var v = selection_answer;
				selection_answer = null;
				v(true, false);
			}
		}

		private void selection_WindowClosed()
		{
			if (selection_answer != null)
			{
				var v = selection_answer;
				selection_answer = null;
				v(false, false);
			}
		}

		private Action<bool> renew_answer = null;

		/// <summary>
		/// OK answers true; Cancel and close answer false.
		/// </summary>
		public void show_renew(String message, Action<bool> answer)
		{
			renew_answer = answer;
			renew_info.Text = message;
			showTab(tab_renew, renew_WindowClosed);
		}

		private void renew_ok_Click(object sender, EventArgs e)
		{
			if (renew_answer != null)
			{
				var v = renew_answer;
				renew_answer = null;
				v(true);
			}
		}

		private void renew_cancel_Click(object sender, EventArgs e)
		{
			if (renew_answer != null)
			{
				var v = renew_answer;
				renew_answer = null;
				v(false);
			}
		}

		private void renew_WindowClosed()
		{
			if (renew_answer != null)
			{
				var v = renew_answer;
				renew_answer = null;
				v(false);
			}
		}

		private Action<bool, bool> empty_scenes_answer = null;

		/// <summary>
		/// Back answers (false, true), Next answers (false, false) and a window close answers
		/// (true, false).
		/// </summary>
		public void show_empty_scenes(String message, Action<bool, bool> answer)
		{
			empty_scenes_answer = answer;
			empty_scenes_info1.Text = message;
			showTab(tab_empty_scenes, empty_scenes_WindowClosed);
		}

		private void empty_scenes_back_Click(object sender, EventArgs e)
		{
			if (empty_scenes_answer != null)
			{
				var v = empty_scenes_answer;
				empty_scenes_answer = null;
				v(false, true);
			}
		}

		private void empty_scenes_next_Click(object sender, EventArgs e)
		{
			if (empty_scenes_answer != null)
			{
				var v = empty_scenes_answer;
				empty_scenes_answer = null;
				v(false, false);
			}
		}

		private void empty_scenes_WindowClosed()
		{
			if (empty_scenes_answer != null)
			{
				var v = empty_scenes_answer;
				empty_scenes_answer = null;
				v(true, false);
			}
		}

		/// <summary>
		/// Once set by show_error or show_warning, closing that panel exits the application with
		/// code -1.
		/// </summary>
		public bool error_show = false;

		public void show_error(String message)
		{
			// clear() runs first so the exit path answers none of the earlier panels' callbacks.
			clear();
			error_show = true;
			error_info.Text = message;
			showTab(tab_error, error_WindowClosed);
		}

		private void error_WindowClosed()
		{
			if (error_show)
			{
				App.OpAppExit(-1);
			}
		}

		private void error_logs_Click(object sender, RoutedEventArgs e)
		{
			App.ShareGUI.ShowFolderLogFiles();
		}

		private void error_cancel_Click(object sender, RoutedEventArgs e)
		{
			error_WindowClosed();
		}

		/// <summary>
		/// Shares error_WindowClosed with the error panel, so OK on a warning also exits the
		/// application.
		/// </summary>
		public void show_warning(String message1, String message2)
		{
			clear();
			error_show = true;
			warning_info1.Text = message1;
			warning_info2.Text = message2;
			showTab(tab_warning, error_WindowClosed);
		}

		private void warning_ok_Click(object sender, EventArgs e)
		{
			error_WindowClosed();
		}

		private Action<bool> link_answer = null;

		/// <summary>
		/// Shows the default preview until link_set_preview supplies a bitmap; OK answers true and
		/// close answers false.
		/// </summary>
		public void show_link(String exportTo, Action<bool> answer)
		{
			link_answer = answer;
			link_project_name.Text = exportTo;
			link_preview_def.Visibility = System.Windows.Visibility.Visible;
			link_preview.Visibility = System.Windows.Visibility.Collapsed;
			showTab(tab_link, link_WindowClosed);
		}

		public void link_set_preview(BitmapImage bitmapImage)
		{
			// A preview that arrives after the panel has answered (link_answer null) is ignored.
			if (link_answer != null)
			{
				link_preview.Source = bitmapImage;
				link_preview_def.Visibility = System.Windows.Visibility.Collapsed;
				link_preview.Visibility = System.Windows.Visibility.Visible;
			}
		}

		private void link_button_ok_Click(object sender, EventArgs e)
		{
			if (link_answer != null)
			{
				var v = link_answer;
				link_answer = null;
				v(true);
			}
		}

		private void link_WindowClosed()
		{
			if (link_answer != null)
			{
				var v = link_answer;
				link_answer = null;
				v(false);
			}
		}

		private Action<bool> emptylink_answer = null;

		/// <summary>
		/// OK answers true and a window close answers false.
		/// </summary>
		public void show_emptylink(Action<bool> answer)
		{
			emptylink_answer = answer;
			showTab(tab_emptylink, emptylink_WindowClosed);
		}

		private void emptylink_button_ok_Click(object sender, EventArgs e)
		{
			if (emptylink_answer != null)
			{
				var v = emptylink_answer;
				emptylink_answer = null;
				v(true);
			}
		}

		private void emptylink_WindowClosed()
		{
			if (emptylink_answer != null)
			{
				var v = emptylink_answer;
				emptylink_answer = null;
				v(false);
			}
		}

	}
}
