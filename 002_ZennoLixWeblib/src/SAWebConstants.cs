namespace ZennoLix.Weblib
{
	public static class SAWebConstants
	{
		internal static readonly string REG_SIGNAPP = @"Software\SignApp";
		internal static readonly string REG_ACCOUNT = "Account";
		internal static readonly string REG_LAST_ACCOUNT = "LastAccount";
		internal static readonly string REG_NETID = "NetID";

		internal static readonly string SignDriveFolder = "SignageDrive";
		/// <summary>
		/// Timeout in milliseconds, 10 seconds.
		/// </summary>
		internal static readonly int DefaultWebRequestTimeout = 10 * 1000;

		/// <summary>
		/// The signage service's port: the environment variable ZENNOLIX_SIGNAGE_PORT, else 80.
		/// </summary>
		internal static ushort SignagePort { get { return ushort.Parse(System.Environment.GetEnvironmentVariable("ZENNOLIX_SIGNAGE_PORT") ?? "80"); } }
		internal static readonly string SignV2 = "/v2stream";
		internal static readonly string SignSwap = "/v2stream_sanw";

		/// <summary>
		/// Host name only; scheme and port are held separately on each request. The environment
		/// variable ZENNOLIX_SIGNAGE_ADDRESS points it at another host.
		/// </summary>
		internal static string SignageAddress { get { return System.Environment.GetEnvironmentVariable("ZENNOLIX_SIGNAGE_ADDRESS") ?? "api.service.example"; } }

		/// <summary>
		/// Endpoint paths are built from the two base prefixes, e.g. "/v2stream/networks" and
		/// "/v2stream_sanw/SWAP".
		/// </summary>
		internal static readonly string SignageNetUri = SignV2 + "/networks";
		internal static readonly string SignageDriveUri = SignV2 + "/drives";
		internal static readonly string SignagePlaylistUri = SignV2 + "/playlists";

		internal static readonly string SignageSwapUri = SignSwap + "/SWAP";
		internal static readonly string SignageExtendNetUri = SignSwap + "/networks";
	}
}
