/*
 * Keeps the sign-in state of one service account, which is stored as Account and NetID values
 * under the current user's registry key. UpdateLoginStatus reads those values on a background
 * task, checks connectivity and whether the account exists, and then sets the base class's status.
 * Enable shows a modal login dialog and stores its result. Disable removes the stored values and
 * keeps the account under LastAccount. GetInstance creates the shared instance once and starts a
 * status refresh.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZennoLix.Weblib
{
	public class SAGoogleServiceManager : SAWebServiceManager, IWebService
	{
		private static SAGoogleServiceManager c_Instance;

		internal override void UpdateLoginStatus()
		{
			// Returns at once; the registry reads and the account check run later on a task.
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				NetworkID = RegistryHelper.GetRegValue<string>(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_NETID);
				Account = RegistryHelper.GetRegValue<string>(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_ACCOUNT);

				if (!string.IsNullOrEmpty(NetworkID) && !string.IsNullOrEmpty(Account))
				{
					// When offline, the saved values are kept and the status becomes a network
					// error rather than disabled.
					if (InternetStatus == NetworkStatus.Disconnected)
					{
						SetNetworkErrorStatus();
						return;
					}

					//檢查account是否存在。
					if (IsAccountExist(Account))
					{
						SetServiceEnabled(null);
						this.SetServiceConnected();
					}
				}
				else
				{
					SetServiceDisable();
				}
			});
		}

		protected override void OnSAWebQueryCompleted(SAWebQueryCompleteEventArgs args)
		{
			base.OnSAWebQueryCompleted(args);
		}

		public static SAGoogleServiceManager GetInstance()
		{
			if (c_Instance == null)
			{
				c_Instance = new SAGoogleServiceManager();
				c_Instance.UpdateLoginStatus();
			}
			return c_Instance;
		}

		public SAGoogleServiceManager()
		{

		}

		#region IWebService Members

		public override bool Enable()
		{
			WebServiceLoginDlg loginDlg = new WebServiceLoginDlg(this);
			loginDlg.Owner = Application.Current.MainWindow;
			// ShowDialog returns bool?, so a null result still continues past this check.
			if (false == loginDlg.ShowDialog())
				return false;

			// An empty account from the dialog leaves the registry and the status untouched.
			if (!string.IsNullOrEmpty(loginDlg.Account))
			{
				Account = loginDlg.Account;
				RegistryHelper.SetRegValue(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_ACCOUNT, Account, Microsoft.Win32.RegistryValueKind.String);
				RegistryHelper.SetRegValue(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_NETID, NetworkID, Microsoft.Win32.RegistryValueKind.String);
				
				SetServiceEnabled(true);
				this.OnLoginCompleted();
			}
			return false;
		}

		public override bool Disable()
		{
			try
			{
				RegistryHelper.DelRegValue(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_ACCOUNT);
				RegistryHelper.SetRegValue(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_LAST_ACCOUNT, Account, Microsoft.Win32.RegistryValueKind.String);

				RegistryHelper.DelRegValue(Microsoft.Win32.Registry.CurrentUser, SAWebConstants.REG_SIGNAPP, SAWebConstants.REG_NETID);
				Account = string.Empty;
				SetServiceDisable();
				return true;
			}
			catch
			{

			}
			return false;
		}

		public override void Close()
		{
		}

#endregion
}
}
