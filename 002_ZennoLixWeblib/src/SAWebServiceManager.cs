using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace ZennoLix.Weblib
{
	public interface IWebService
	{
		bool Enable();
		bool Disable();
		void Close();
	}

	public enum NetworkStatus
	{
		Connected,
		Disconnected,
	}

	/// <summary>
	/// What the manager's last Set... call recorded; Unknown until the login state is read.
	/// </summary>
	public enum WebServiceStatus
	{
		Unknown,
		Disabled,
		Enabled,
		Connected,
		NetworkError,
	}

	/// <summary>
	/// A finished query to the signage web service.
	/// </summary>
	public class SAWebQueryCompleteEventArgs : EventArgs
	{
		public SAWebQueryCompleteEventArgs(string account, string networkID, HttpStatusCode statusCode)
		{
			Account = account;
			NetworkID = networkID;
			StatusCode = statusCode;
		}

		public string Account { get; private set; }
		/// <summary>
		/// The account's network, null when the service doesn't know the account.
		/// </summary>
		public string NetworkID { get; private set; }
		public HttpStatusCode StatusCode { get; private set; }
	}

	/// <summary>
	/// One network of the signage web service and the account that owns it.
	/// </summary>
	internal class SignageNetwork
	{
		public string networkID { get; set; }
		public string account { get; set; }
	}

	/// <summary>
	/// Signs a user in and out of the signage web service and keeps the login state.
	/// </summary>
	public abstract class SAWebServiceManager : IWebService
	{
		public string Account { get; set; }
		public string NetworkID { get; set; }
		public WebServiceStatus Status { get; private set; }

		public event EventHandler LoginCompleted;
		public event EventHandler<SAWebQueryCompleteEventArgs> SAWebQueryCompleted;

		public NetworkStatus InternetStatus
		{
			get { return SAWebHelper.IsNetworkAvailable() ? NetworkStatus.Connected : NetworkStatus.Disconnected; }
		}

		/// <summary>
		/// Reads the stored login state.
		/// </summary>
		internal abstract void UpdateLoginStatus();
		public abstract bool Enable();
		public abstract bool Disable();
		public abstract void Close();

		/// <summary>
		/// Asks the signage web service for the account's networks; the finished query goes to
		/// OnSAWebQueryCompleted.
		/// </summary>
		public bool IsAccountExist(string account)
		{
			var response = SAWebServiceAdapter<string, List<SignageNetwork>>.SendRequestAsync(new SAWSRequest()
			{
				Host = SAWebConstants.SignageAddress,
				Port = SAWebConstants.SignagePort,
				Method = HttpMethod.Get,
				RequestUri = SAWebConstants.SignageNetUri,
				QueryString = SAWebHelper.GetQueryString(new[] { new KeyValuePair<string, string>("account", Uri.EscapeDataString(account ?? string.Empty)) }),
			}, account, null);
			SignageNetwork network = response.IsSuccess && response.Data != null ? response.Data.FirstOrDefault((n) => n.account == account) : null;
			OnSAWebQueryCompleted(new SAWebQueryCompleteEventArgs(account, network == null ? null : network.networkID, response.StatusCode));
			return network != null;
		}

		/// <summary>
		/// Enabled; connected when isConnected is true, in network error when it is false.
		/// </summary>
		protected void SetServiceEnabled(bool? isConnected)
		{
			Status = isConnected == true ? WebServiceStatus.Connected : isConnected == false ? WebServiceStatus.NetworkError : WebServiceStatus.Enabled;
		}

		protected void SetServiceConnected()
		{
			Status = WebServiceStatus.Connected;
		}

		protected void SetServiceDisable()
		{
			Status = WebServiceStatus.Disabled;
		}

		protected void SetNetworkErrorStatus()
		{
			Status = WebServiceStatus.NetworkError;
		}

		protected virtual void OnLoginCompleted()
		{
			if (LoginCompleted != null) { LoginCompleted(this, EventArgs.Empty); }
		}

		protected virtual void OnSAWebQueryCompleted(SAWebQueryCompleteEventArgs args)
		{
			if (SAWebQueryCompleted != null) { SAWebQueryCompleted(this, args); }
		}
	}
}
