/*
 * A WPF sign-in window built in code that prefills the manager's account. On OK, it checks the
 * trimmed account with the manager's IsAccountExist, which blocks the UI thread until the service
 * replies. A known account sets Account and the manager's NetworkID, then closes the window with
 * DialogResult true. An unknown account, or a failed query, shows the red message and keeps the
 * window open; Cancel closes it through IsCancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZennoLix.Weblib
{
	/// <summary>
	/// Asks for the signage web service account; on confirmation the account must be known to the
	/// service, and its network becomes the manager's NetworkID.
	/// </summary>
	public class WebServiceLoginDlg : Window
	{
		private readonly SAWebServiceManager _manager;
		private readonly TextBox _account = new TextBox() { MinWidth = 240, Margin = new Thickness(0, 4, 0, 8) };
		private readonly TextBlock _error = new TextBlock() { Foreground = System.Windows.Media.Brushes.Red };

		public string Account { get; private set; }

		public WebServiceLoginDlg(SAWebServiceManager manager)
		{
			_manager = manager;
			Title = "Sign in";
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ResizeMode = ResizeMode.NoResize;
			_account.Text = manager.Account ?? string.Empty;

			var ok = new Button() { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
			var cancel = new Button() { Content = "Cancel", IsCancel = true, MinWidth = 80 };
			ok.Click += (s, e) => Confirm();
			var buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			var panel = new StackPanel() { Margin = new Thickness(12) };
			panel.Children.Add(new TextBlock() { Text = "Account" });
			panel.Children.Add(_account);
			panel.Children.Add(_error);
			panel.Children.Add(buttons);
			Content = panel;
		}

		private void Confirm()
		{
			string account = _account.Text.Trim();
			string networkID = null;
			// The network ID reaches this window only through the completed-query event. The
			// handler is therefore attached for this single call and removed before any return, so
			// later queries do not overwrite the local.
			System.EventHandler<SAWebQueryCompleteEventArgs> found = (s, e) => networkID = e.NetworkID;
			_manager.SAWebQueryCompleted += found;
			bool exists = _manager.IsAccountExist(account);
			_manager.SAWebQueryCompleted -= found;
			if (!exists)
			{
				_error.Text = "The service doesn't know this account.";
				return;
			}
			Account = account;
			_manager.NetworkID = networkID;
			DialogResult = true;
		}
	}
}
