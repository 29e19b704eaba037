/*
 * Builds the HTTP addresses of a player's REST endpoints from Host, Port and AccessToken. These
 * are read again on each property get, so changing one changes every address built after that.
 * Every address but Auth passes through _with_token, which appends the escaped token as the
 * access_token query parameter. An unset token gives an empty parameter rather than an error. File
 * IDs are escaped into their path segment, while Android class and method names and download paths
 * are joined as given.
 */
using System;
using System.Globalization;

namespace ZennoLix.Adapi20.Console
{
    /// <summary>
    /// The addresses of one player. Every address but Auth carries the access token.
    /// </summary>
    public class AdUri
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string AccessToken { get; set; }
        public bool passwordRequired { get; set; }

        public string Auth { get { return _base() + "/v2/oauth2/token"; } }
        public string FileNew { get { return _with_token("/v2/files/new"); } }
        public string FileFind { get { return _with_token("/v2/files/find"); } }
        public string FileDel { get { return _with_token("/v2/files/delete"); } }
        public string Reboot { get { return _with_token("/v2/hardware/reboot"); } }
        public string HardwareDisplay { get { return _with_token("/v2/hardware/display"); } }
        public string HardwareAudio { get { return _with_token("/v2/hardware/audio"); } }
        public string ScheduleReboot { get { return _with_token("/v2/schedule/reboot"); } }
        public string AppStart { get { return _with_token("/v2/app/start"); } }
        public string AppFallback { get { return _with_token("/v2/app/fallback"); } }
        public string SwitchApp { get { return _with_token("/v2/app/switch"); } }
        public string SettingUpdate { get { return _with_token("/v2/settings/update"); } }
        public string ExportConfig { get { return _with_token("/v2/configuration"); } }
        public string SetConfiguration { get { return _with_token("/v2/configuration/set"); } }
        public string CommitConfiguration { get { return _with_token("/v2/configuration/commit"); } }
        public string installSystemUpdate { get { return _with_token("/v2/system/update"); } }
        public string FirmwareInfo { get { return _with_token("/v2/info/firmware"); } }
        public string ModelInfo { get { return _with_token("/v2/info/model"); } }
        public string PlayerInfo { get { return _with_token("/v2/info/factory"); } }
        public string Screenshot { get { return _with_token("/v2/screenshot"); } }
        public string ZennoLixCareVirtualDeviceID { get { return _with_token("/v2/care/virtualDeviceId"); } }

        public string FileUpload(string id)
        {
            // The id is escaped with Uri.EscapeDataString, so a character such as '/' or '?' in it
            // stays inside one path segment instead of splitting the path or starting the query.
            return _with_token("/v2/files/" + Uri.EscapeDataString(id) + "/upload");
        }

        public string AndroidAPI(string className, string method)
        {
            // className and method are joined without escaping, so each must already be valid as a
            // single path segment.
            return _with_token("/v2/android/" + className + "/" + method);
        }

        /// <summary>
        /// The address of a file under the player's content root, such as "/user-data/a.smil".
        /// </summary>
        public string DownloadFileUri(string path)
        {
            return _with_token("/v2" + path.Replace('\\', '/'));
        }

        private string _base()
        {
            return "http://" + Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
        }

        private string _with_token(string path)
        {
            // A null token becomes an empty value, and any other token is escaped, so "a b" is
            // sent as "a%20b".
            return _base() + path + "?access_token=" + Uri.EscapeDataString(AccessToken ?? string.Empty);
        }
    }
}
