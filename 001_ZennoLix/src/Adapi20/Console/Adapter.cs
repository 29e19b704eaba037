/*
 * Drives one networked player device over its HTTP API and implements IDeviceDriver on top of it.
 * Create fixes the host and port, and Login stores the access token and password flag in m_uri,
 * the same object every request address is taken from. File work goes through one listing of the
 * device's user-data files (FindFile, ExportActiveSmil) and through create, upload and delete
 * requests keyed by file id. Playback and mode changes read the current app-start entry, post a
 * new start entry with the old desktop-mode extra, and then post a switch to start. Settings are
 * read as flat key/value pairs, written by a set-then-commit pair of requests, and several Export
 * methods write device data to local files while logging to an optional TraceListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;
using ZennoLix.Device;
using ZennoLix.Player;
using ZennoLix.Net;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ZennoLix.Adapi20.Console
{
    /// <summary>
    /// Most methods return false, null or an error code instead of throwing, because network and
    /// JSON failures are caught around each request. The instance fields are m_uri plus the timeout
    /// and retry count handed to the HTTP helpers.
    /// </summary>
    public class Adapter : IDeviceDriver
    {
        /// <summary>
        /// Nothing is sent to the device here; only the address that every later request is built
        /// from is fixed.
        /// </summary>
        public static Adapter Create(string host, int port)
        {
            return new Adapter() 
            {
                m_uri = new AdUri() { Host=host, Port= port },
            };
        }
        /// <summary>
        /// Tries an empty password first, so a device without a password logs in without the
        /// caller's secret being sent. If that fails, a positive retry_timeout ends the call with
        /// Lockout, and a missing password on a device that asked for one ends it with
        /// Unauthorized. Otherwise the given password is sent in a second request. Any exception,
        /// including a reply that is not valid JSON, becomes BadRequest.
        /// </summary>
        ReturnCode IDeviceDriver.Login(string password, out int lockoutTimeout)
        {
            lockoutTimeout = 0;
            JsonAuth rec_auth = new JsonAuth();
            // Form-encoded password grant with the user name fixed to admin and the password field
            // left empty for the first try.
            string send_auth_post = "grant_type=password&username=admin&password=";
            string response_auth = null;
            try
            {
                // Login is the only caller that passes a retry interval; the retry count falls
                // back to the g_Retry default.
                _send_http_post(m_uri.Auth, send_auth_post, ref response_auth, g_RetryInterval);
                if (response_auth == null)
                {
                    return ReturnCode.BadRequest;
                }
                rec_auth = JsonConvert.DeserializeObject<JsonAuth>(response_auth);
                // Success needs both an empty error and a non-empty token; a reply that carries a
                // token together with an error still counts as a failure.
                if (String.IsNullOrEmpty(rec_auth.error) && !String.IsNullOrEmpty(rec_auth.access_token))
                {
                    m_uri.AccessToken = rec_auth.access_token;
                    lockoutTimeout = 0;
                    // A login that worked with an empty password records that the device needs
                    // none.
                    m_uri.passwordRequired = false;
                    return ReturnCode.Ok;
                }
                // Only the error string invalid_client marks the password as required; any other
                // error leaves the flag false.
                m_uri.passwordRequired = rec_auth.error == "invalid_client";
                // The lockout test comes before the password attempt, so a locked device never
                // receives the caller's password in this call.
                if (rec_auth.retry_timeout > 0)
                {
                    lockoutTimeout = rec_auth.retry_timeout;
                    return ReturnCode.Lockout;
                }
                // A missing password is only rejected when the device asked for one; otherwise the
                // second request is still made.
                if (String.IsNullOrEmpty(password) && m_uri.passwordRequired)
                {
                    return ReturnCode.Unauthorized;
                }
                // EscapeDataString percent-encodes the value and each %20 then becomes + for form
                // encoding, e.g. "a b&c" turns into "a%20b%26c" and then "a+b%26c".
                string escape_password = Uri.EscapeDataString(password).Replace("%20", "+");
                send_auth_post = "grant_type=password&username=admin&password=" + escape_password;
                response_auth = null;
                _send_http_post(m_uri.Auth, send_auth_post, ref response_auth, g_RetryInterval);
                if (response_auth == null)
                {
                    return ReturnCode.BadRequest;
                }
                rec_auth = JsonConvert.DeserializeObject<JsonAuth>(response_auth);
                if (String.IsNullOrEmpty(rec_auth.error) && !String.IsNullOrEmpty(rec_auth.access_token))
                {
                    m_uri.AccessToken = rec_auth.access_token;
                    lockoutTimeout = 0;
                    // A login that needed the password records that one is required.
                    m_uri.passwordRequired = true;
                    return ReturnCode.Ok;
                }
                lockoutTimeout = 0;
                // Same flag rule as after the first attempt: only invalid_client sets it.
                m_uri.passwordRequired = rec_auth.error == "invalid_client";
                return ReturnCode.Unauthorized;
            }
            catch (Exception)
            {
                return ReturnCode.BadRequest;
            }
        }
        /// <summary>
        /// No request is sent and the token held in m_uri is left as it was.
        /// </summary>
        bool IDeviceDriver.Logout()
        {
            return true;
        }

        /// <summary>
        /// Copied into m_HttpWebRequestTimeout for the HTTP helpers and passed straight to the
        /// multipart upload calls.
        /// </summary>
        private const int g_TimeoutRequest = 5000;
        /// <summary>
        /// Serves both as the helper retry count and as the number of attempts per file in
        /// DeleteFiles.
        /// </summary>
        private const int g_Retry = 3;
        /// <summary>
        /// Passed only by Login, through _send_http_post.
        /// </summary>
        private const int g_RetryInterval = 100;
        /// <summary>
        /// Device path prefix of user files: _player_file_list keeps only paths under it and strips
        /// it, while Upload and ExportActiveSmil put it back in front of a relative path.
        /// </summary>
        private const string g_ContentUriBase = "/user-data/";
        /// <summary>
        /// Base against which Play and PlayCustom resolve a DeviceFile into the address given to
        /// the player.
        /// </summary>
        private const string g_DefaultPlayUriBase = "http://localhost:8080/v2/user-data/";
        /// <summary>
        /// Top of the volume step scale used by _get_sound_index and _get_sound_ratio.
        /// </summary>
        private const int ANDROID_MAX_AUDIO_INDEX = 15;
        /// <summary>
        /// Divided by ANDROID_MAX_AUDIO_INDEX in integer arithmetic, giving 60 / 15 = 4 dB per
        /// volume step.
        /// </summary>
        private const int DB_RANGE = 60;
        /// <summary>
        /// Replaced by Create; keeps the address parts, the access token and the password flag that
        /// Login sets.
        /// </summary>
        private AdUri m_uri = new AdUri();
        private int m_HttpWebRequestTimeout = g_TimeoutRequest;
        private int m_HttpWebRequestRetry = g_Retry;

        /// <summary>
        /// Filters the device listing with target as a pattern: an empty directory or name, a zero
        /// size or DateTime.MinValue match anything, while FileType must always be equal. Returns
        /// null when the listing request fails or target is null, and an empty array when nothing
        /// matches.
        /// </summary>
        DeviceFile [] IDeviceDriver.FindFile(DeviceFile target, bool recursive)
        {
            DeviceFile[] df_list = _player_file_list();
            if (df_list == null || target == null)
            {
                return null;
            }
            List<DeviceFile> picked_files = new List<DeviceFile>();
            foreach (DeviceFile df in df_list)
            {
                // With recursive set, the directory test is an ordinal string prefix, so any
                // listed directory that begins with the target string matches; without it the two
                // directories must be equal.
                if (target.Directory.Length == 0 ||
                    target.Directory.Length > 0 && (recursive ? df.Directory.StartsWith(target.Directory, StringComparison.Ordinal) : target.Directory == df.Directory))
                {
                    if (target.Name.Length == 0 || 
                        target.Name.Length > 0 && target.Name == df.Name)
                    {
                        if (target.FileType == df.FileType)
                        {
                            if (target.Size == 0 || 
                                target.Size > 0 && target.Size == df.Size)
                            {
                                // Times are compared in UTC down to the whole second, so fractions
                                // are ignored: 10:00:05.2 and 10:00:05.9 match. Converting both
                                // sides makes the test independent of the DateTimeKind each value
                                // carries.
                                if (target.ModifiedTime == DateTime.MinValue ||
                                    (
                                     target.ModifiedTime > DateTime.MinValue && 
                                     target.ModifiedTime.ToUniversalTime().Year == df.ModifiedTime.ToUniversalTime().Year &&
                                     target.ModifiedTime.ToUniversalTime().Month == df.ModifiedTime.ToUniversalTime().Month &&
                                     target.ModifiedTime.ToUniversalTime().Day == df.ModifiedTime.ToUniversalTime().Day &&
                                     target.ModifiedTime.ToUniversalTime().Hour == df.ModifiedTime.ToUniversalTime().Hour &&
                                     target.ModifiedTime.ToUniversalTime().Minute == df.ModifiedTime.ToUniversalTime().Minute &&
                                     target.ModifiedTime.ToUniversalTime().Second == df.ModifiedTime.ToUniversalTime().Second
                                    )
                                   )
                                {
                                    picked_files.Add(df);
                                }
                            }
                        }
                    }
                }
            }
            return picked_files.ToArray();
        }

        /// <summary>
        /// An empty target.Id means the file is new: a resource is first created on the device with
        /// mime type, UTC modified time, download path and size, and the returned id is handed to
        /// target. The bytes are then sent by _upload_file, which sends nothing for a target
        /// without an id. A non-empty Id skips the create step and goes straight to the transfer,
        /// which restarts or resumes by TransferedSize.
        /// </summary>
        bool IDeviceDriver.Upload(string source, ref DeviceFile target, CheckAbortDelegate isAbort)
        {
            JsonFileResource post_resource = new JsonFileResource();
            string response = null;
            FileInfo tf = new FileInfo(source);
            if (target.Id.Equals(string.Empty))
            {
                // Round-trip UTC format with 7 fractional digits, in the invariant culture's
                // calendar and digits.
                string modifiedDate = tf.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
                // The relative path is appended under "/user-data/"; if Path.Combine sees
                // RelativePath as rooted, it returns RelativePath alone and the prefix is lost.
                string downloadPath = Path.Combine(g_ContentUriBase, target.RelativePath);
                string mimeType = string.Empty;
                // TrimStart removes the dot. A name with no extension gives "" and no mime type.
                switch (Path.GetExtension(target.Name).ToLower().TrimStart('.'))
                {
                    // Matching is case-insensitive because of ToLower, so "CLIP.MP4" maps to
                    // video/mp4; an extension missing from this list leaves mimeType empty and the
                    // field is still sent.
                    case "mpe":
                    case "mpeg":
                    case "mpg":
                        mimeType = "video/mpeg";
                        break;
                    case "avi":
                        mimeType = "video/x-msvideo";
                        break;
                    case "wmv":
                        mimeType = "video/x-ms-wmv";
                        break;
                    case "divx":
                        mimeType = "video/x-divx";
                        break;
                    case "mov":
                        mimeType = "video/quicktime";
                        break;
                    case "mp4":
                        mimeType = "video/mp4";
                        break;
                    case "jpg":
                    case "jpeg":
                        mimeType = "image/jpeg";
                        break;
                    case "png":
                        mimeType = "image/png";
                        break;
                    case "txt":
                        mimeType = "text/plain";
                        break;
                    case "mp3":
                        mimeType = "audio/mpeg";
                        break;
                    case "smi":
                    case "smil":
                        mimeType = "application/smil";
                        break;
                }
                // The whole path is escaped, slashes included, e.g. "/user-data/a b.mp4" becomes
                // "%2Fuser-data%2Fa%20b.mp4", so it travels as one form value.
                downloadPath = Uri.EscapeDataString(downloadPath);
                // etag is sent empty, mimeType and modifiedDate are inserted without escaping, and
                // fileSize is the local file's length in bytes.
                string body = "etag=&mimeType=" + mimeType + "&modifiedDate=" + modifiedDate + "&downloadPath=" + downloadPath + "&fileSize=" + tf.Length.ToString(CultureInfo.InvariantCulture);
                // A non-OK status or a missing body means no resource was created, so no upload is
                // attempted.
                if (_try_send_http_post(m_uri.FileNew, body, ref response) != System.Net.HttpStatusCode.OK || response == null)
                {
                    return false;
                }
                try
                {
                    post_resource = JsonConvert.DeserializeObject<JsonFileResource>(response);
                }
                catch (JsonException jex)
                {
                    System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                    return false;
                }
                // IsValid on the reply decides whether its id can be given to target.
                if(!post_resource.IsValid())
                {
                    return false;
                }
                target.setUpload(post_resource.id);
            }
            // Both the new-file path and the existing-id path end here; response is reused to
            // receive the upload reply.
            if(_upload_file(source, target, ref response, isAbort) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes each file by id, trying each one up to g_Retry times and stopping at its first
        /// OK. Every file is attempted even after an earlier one failed; the result is true only if
        /// all succeeded, and an empty array gives true.
        /// </summary>
        bool IDeviceDriver.DeleteFiles(DeviceFile[] files)
        {
            HttpStatusCode status_code = HttpStatusCode.BadRequest;
            string del_body = String.Empty;
            string response = null;
            bool deleteAll = true;

            foreach (DeviceFile df in files)
            {
                bool deleted = true;
                del_body = "id=" + df.Id;
                for (int k = 0; k < g_Retry; k++)
                {
                    // The retry loop sits on top of the helper's own retries, so one stubborn file
                    // can cost up to three full helper calls.
                    status_code = _try_send_http_post(m_uri.FileDel, del_body, ref response);
                    if (status_code == HttpStatusCode.OK)
                    {
                        deleted =  true;
                        break;
                    }
                    else
                    {
                        deleted = false;
                        // Each failed attempt is printed with its status and the reply body.
                        System.Console.WriteLine("Del Error: " + status_code.ToString() + " body" + response);
                    }
                }
                // Once a file fails, deleteAll stays false for the rest of the loop.
                if(deleteAll)
                    deleteAll = deleted;
            }
            return deleteAll;
        }
        /// <summary>
        /// The status and reply are ignored, so true only means the request was attempted.
        /// </summary>
        bool IDeviceDriver.Reboot()
        {
            string response = string.Empty;
            _try_send_http_post(m_uri.Reboot, string.Empty, ref response);
            return true;
        }

        #region cli enhance support

        /// <summary>
        /// Returns a flat array of alternating keys and values, e.g.
        /// {"net.wifi.enabled","true","net.wifi.ssid","Lobby"}. Each block below queries one source
        /// and adds its pairs only when the request returns OK with a body and the reply parses, so
        /// a failing source just leaves its keys out. A WebException, SoapException or
        /// ArgumentException from any block discards everything gathered and returns an empty
        /// array.
        /// </summary>
        string[] IDeviceDriver.GetSettings()
        {
            try
            {
                List<string> params_list = new List<string>();
                {
                    JsonAppModeSetting app_start_setting = null;
                    // The server-URL pair is added whenever the app-start read works; an entry
                    // with a null uri still adds the key, with a null value.
                    if (GetAppStart(out app_start_setting))
                    {
                        params_list.Add("content.bootFromServer");
                        params_list.Add("true");
                        params_list.Add("content.serverUrl");
                        params_list.Add(app_start_setting.uri);
                    }
                }
                {
                    string response = string.Empty;
                    // The time zone ID comes from the AndroidAPI address built for
                    // java.util.TimeZone getDefault.
                    if (_try_send_http_get(m_uri.AndroidAPI("java.util.TimeZone", "getDefault"), string.Empty, ref response) == HttpStatusCode.OK && response != null)
                    {
                        try
                        {
                            JsonTimeZone timezone = JsonConvert.DeserializeObject<JsonTimeZone>(response);
                            params_list.Add("time.tzDescription");
                            params_list.Add(timezone.ID);
                        }
                        catch (JsonException jex)
                        {
                            System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        }
                    }
                }
                {
                    string response = string.Empty;
                    if (_try_send_http_get(m_uri.HardwareDisplay, string.Empty, ref response) == HttpStatusCode.OK && response != null)
                    {
                        try
                        {
                            // FirstOrDefault returns null for an empty list, which adds no pair.
                            JsonHardwareDisplay jhd = (JsonConvert.DeserializeObject<List<JsonHardwareDisplay>>(response)).FirstOrDefault();
                            // Only the first display is reported, and only when it has an id; its
                            // format and rotation become the videoOut.0 pair.
                            if (jhd != null && !String.IsNullOrEmpty(jhd.id))
                            {
                                params_list.Add("hardware.videoOut.0.format");
                                params_list.Add(jhd.format);
                                params_list.Add("hardware.videoOut.0.rotation");
                                params_list.Add(jhd.rotation);
                            }
                        }
                        catch (JsonException jex)
                        {
                            System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        }
                    }
                }
                {
                    string response = string.Empty;
                    // The GET helper is given a JSON body naming audio output id 0; only the first
                    // entry of the reply list is read.
                    string body = JsonConvert.SerializeObject(new JsonHardwareAudio { id = "0" });
                    if (_try_send_http_get(m_uri.HardwareAudio, body, ref response) == HttpStatusCode.OK && response != null)
                    {
                        try
                        {
                            JsonHardwareAudio jha = (JsonConvert.DeserializeObject<List<JsonHardwareAudio>>(response)).FirstOrDefault();
                            double level;
                            // masterSoundLevel arrives as a string and is parsed with the
                            // invariant culture; a value that does not parse adds no pair.
                            if (jha != null && !String.IsNullOrEmpty(jha.id) && double.TryParse(jha.masterSoundLevel, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out level))
                            {
                                // The level becomes a fraction of Android volume steps, e.g. 1.0
                                // gives 15/15 = 1 and 0.1 gives 10/15 ≈ 0.667.
                                params_list.Add("hardware.audioOut.0.masterSoundLevel");
                                // The level string is parsed and the ratio formatted with the
                                // invariant culture.
                                params_list.Add(_get_sound_ratio(level).ToString(CultureInfo.InvariantCulture));
                            }
                        }
                        catch (JsonException jex)
                        {
                            System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        }
                    }
                }
                {
                    string response = string.Empty;
                    // getEthState is read as an integer: 1 reports Ethernet disabled, 2 enabled,
                    // any other value adds nothing, and a non-numeric or out-of-range reply is
                    // ignored.
                    if (_try_send_http_get(m_uri.AndroidAPI("android.net.ethernet.EthernetManager", "getEthState"), string.Empty, ref response) == HttpStatusCode.OK && response != null)
                    {
                        try
                        {
                            int state = Convert.ToInt32(response);
                            if(state == 1)
                            {
                                params_list.Add("net.ethernet.enabled");
                                params_list.Add("false");
                            }
                            else if(state == 2)
                            {
                                params_list.Add("net.ethernet.enabled");
                                params_list.Add("true");
                            }
                        }
                        catch (FormatException)
                        {
                        }
                        catch (OverflowException)
                        {
                        }
                    }
                }
                {
                    string response = string.Empty;
                    if (_try_send_http_get(m_uri.AndroidAPI("android.net.ethernet.EthernetManager", "getSavedEthConfig"), string.Empty, ref response) == HttpStatusCode.OK && response != null)
                    {
                        try
                        {
                            EthernetDevInfo ethDevInfo = JsonConvert.DeserializeObject<EthernetDevInfo>(response);
                            // A connectMode containing "dhcp" in any letter case counts as DHCP
                            // and only the flag is added; otherwise the static address, netmask,
                            // gateway and DNS values are added as the device gave them.
                            if (ethDevInfo.connectMode.ToLower().IndexOf("dhcp") >= 0)
                            {
                                params_list.Add("net.ethernet.dhcp.enabled");
                                params_list.Add("true");
                            }
                            else
                            {
                                params_list.Add("net.ethernet.dhcp.enabled");
                                params_list.Add("false");
                                params_list.Add("net.ethernet.ip");
                                params_list.Add(ethDevInfo.ipAddress);
                                params_list.Add("net.ethernet.netmask");
                                params_list.Add(ethDevInfo.netMask);
                                params_list.Add("net.ethernet.gateway");
                                params_list.Add(ethDevInfo.routeAddr);
                                params_list.Add("net.ethernet.dnsServers");
                                params_list.Add(ethDevInfo.dnsAddr);
                            }
                        }
                        catch (JsonException jex)
                        {
                            System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        }
                    }
                }
                {
                    string response = string.Empty;
                    if (_try_send_http_get(m_uri.AndroidAPI("android.net.wifi.WifiManager", "isWifiEnabled"), string.Empty, ref response) == HttpStatusCode.OK && response != null)
                    {
                        // The raw reply is added as the enabled value, while the parsed bool
                        // decides whether to read further; a reply that does not parse counts as
                        // false.
                        params_list.Add("net.wifi.enabled");
                        params_list.Add(response);

                        bool wifi_enabled = false;
                        Boolean.TryParse(response, out wifi_enabled);
                        if (wifi_enabled)
                        {
                            // ssid stays empty unless a connection with a non-zero IP address is
                            // found; the configured-network lookup below then falls back to the
                            // first entry.
                            string ssid = String.Empty;
                            {
                                response = string.Empty;
                                if (_try_send_http_get(m_uri.AndroidAPI("android.net.wifi.WifiManager", "getConnectionInfo"), string.Empty, ref response) == HttpStatusCode.OK && response != null)
                                {
                                    try
                                    {
                                        JsonWifiInfo jwi = JsonConvert.DeserializeObject<JsonWifiInfo>(response);
                                        // An ipAddress of zero is treated as not connected, so no
                                        // SSID pair is added.
                                        if (jwi.ipAddress != 0)
                                        {
                                            ssid = jwi.SSID;
                                            // Android returns a connected SSID wrapped in double
                                            // quotes, which are stripped here.
                                            if(ssid.Length > 1 && ssid.First() == '"' && ssid.Last() == '"')
                                            {
                                                ssid = ssid.Substring(1, ssid.Length - 2);
                                            }
                                            params_list.Add("net.wifi.ssid");
                                            params_list.Add(ssid);    
                                        }
                                    }
                                    catch (JsonException jex)
                                    {
                                        System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                                    }
                                }
                            }
                            {
                                response = string.Empty;
                                if (_try_send_http_get(m_uri.AndroidAPI("android.net.wifi.WifiManager", "getConfiguredNetworks"), string.Empty, ref response) == HttpStatusCode.OK && response != null)
                                {
                                    try
                                    {
                                        List<WifiConfiguration> jwc_list = JsonConvert.DeserializeObject<List<WifiConfiguration>>(response);
                                        if(jwc_list.Count() > 0)
                                        {
                                            // The configured network whose SSID equals the
                                            // connected one is preferred; when none matches,
                                            // including when no SSID was found, the first
                                            // configured network is used.
                                            WifiConfiguration jwc = jwc_list.FirstOrDefault(x => x.SSID == ssid);
                                            if(jwc == null)
                                            {
                                                jwc = jwc_list.First();
                                            }
                                            string auth = string.Empty;
                                            // The checks run in this order, so
                                            // allowedKeyManagement 1 reports WPAPSK even if
                                            // wepKeys is set, and WEP keys win over key management
                                            // 2; anything else reports OPEN.
                                            if(jwc.allowedKeyManagement == 1)
                                            {
                                                auth = "WPAPSK";
                                            }
                                            else if(jwc.wepKeys != null)
                                            {
                                                auth = "WEP";
                                            }
                                            else if(jwc.allowedKeyManagement == 2)
                                            {
                                                auth = "EAP";
                                            }
                                            else
                                            {
                                                auth = "OPEN";
                                            }
                                            if(!String.IsNullOrEmpty(auth))
                                            {
                                                params_list.Add("net.wifi.authentication");
                                                params_list.Add(auth);
                                            }
                                        }
                                    }
                                    catch (JsonException jex)
                                    {
                                        System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
                {
                    string response = string.Empty;
                    if (_try_send_http_get(m_uri.ScheduleReboot, string.Empty, ref response) == HttpStatusCode.OK && response != null)
                    {
                        try
                        {
                            JsonScheduleReboot jsr = JsonConvert.DeserializeObject<JsonScheduleReboot>(response);
                            params_list.Add("schedule.reboot.days");
                            // The days are joined with commas into one value, while the time
                            // string is passed through as given.
                            params_list.Add(string.Join(",", jsr.days));
                            params_list.Add("schedule.reboot.time");
                            params_list.Add(jsr.time);
                        }
                        catch (JsonException jex)
                        {
                            System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        }
                    }
                }
                {
                    // This pair is always added; its value is empty when the preferences cannot be
                    // read or hold neither enable key.
                    string icare_status = _get_iadeacare_enable_status();
                    params_list.Add("app.settings.com.zennolix.icareservice.enabled");
                    params_list.Add(icare_status);
                }
                return params_list.ToArray();
            }
            catch (WebException)
            {
                // Any of these three exceptions drops all pairs gathered so far.
                return new string[] { };
            }
            catch (SoapException)
            {
                return new string[] { };
            }
            catch (ArgumentException)
            {
                return new string[] { };
            }
        }
        /// <summary>
        /// Succeeds when at least one of the firmware, model or factory parts was read; parts that
        /// failed stay null inside systemInfo.
        /// </summary>
        public bool GetSystemInfo(out PlayerSystemInfo systemInfo)
        {
            if (_get_player_systemInfo(out systemInfo) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the current app-start entry and copies it into a fresh setting that keeps, from
        /// the extras, only the adapi:desktopMode flag. The custom converter yields
        /// JsonAppModeSettingWithDictExtras when extras come as a map, and list extras otherwise;
        /// both forms reduce to a one-entry list with value true when the flag is set, or to null
        /// extras. Returns false on a non-OK reply, a missing body or a JSON error.
        /// </summary>
        public bool GetAppStart(out JsonAppModeSetting currentAppStart)
        {
            // Created first so that the out value is never null, even when false is returned.
            currentAppStart = new JsonAppModeSetting();
            string response = string.Empty;
            if (_try_send_http_get(m_uri.AppStart, string.Empty, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                bool desktopMode = false;
                object desktopModeValue = false;
                JsonAppModeSetting originalSetting = JsonConvert.DeserializeObject<JsonAppModeSetting>(response, new JsonSerializerSettings()
                {
                    Converters =
                    {
                        new JsonAppModeSettingConverter()
                    }
                });
                currentAppStart.packageName = originalSetting.packageName;
                currentAppStart.className = originalSetting.className;
                currentAppStart.type = originalSetting.type;
                currentAppStart.uri = originalSetting.uri;
                currentAppStart.data = originalSetting.data;
                currentAppStart.action = originalSetting.action;
                currentAppStart.error = originalSetting.error;
                // support for hash map extras
                if (originalSetting is JsonAppModeSettingWithDictExtras)
                {
                    JsonAppModeSettingWithDictExtras original_extras_hash_setting = ((originalSetting as JsonAppModeSettingWithDictExtras));
                    // In the map form the value goes through Convert.ToBoolean, so a bool true or
                    // a string such as "True" sets the flag.
                    if (original_extras_hash_setting.extras != null && original_extras_hash_setting.extras.TryGetValue("adapi:desktopMode", out desktopModeValue))
                    {
                        desktopMode = System.Convert.ToBoolean(desktopModeValue);
                    }
                }
                else
                {
                    // In the list form only the first entry named adapi:desktopMode is checked.
                    JsonAppModeExtraSetting matchedSetting = originalSetting.extras != null ? originalSetting.extras.Find(s => (s.name == "adapi:desktopMode")) : null;
                    if (matchedSetting != null && System.Convert.ToBoolean(matchedSetting.value))
                    {
                        desktopMode = true;
                    }
                }
                // Other extras are dropped, so callers that post this entry's extras back carry
                // only the desktop-mode flag forward.
                if (desktopMode)
                {
                    currentAppStart.extras = new List<JsonAppModeExtraSetting>();
                    JsonAppModeExtraSetting _extra = new JsonAppModeExtraSetting();
                    _extra.name = "adapi:desktopMode";
                    _extra.value = true;
                    currentAppStart.extras.Add(_extra);
                }
                else
                {
                    currentAppStart.extras = null;
                }
            }
            catch (JsonException)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Change Player to WAN Mode
        /// </summary>
        /// <returns>If success, return true</returns>
        public bool SetWanMode()
        {
            // Steps run in this order and stop at the first failure: read the app-start extras,
            // turn auto start on (its result is not checked), post the fixed WAN start entry with
            // those extras, post the WAN fallback entry, then switch to start. A failure after the
            // start post leaves the new start entry in place on the device.
            try
            {
                JsonAppModeSetting original;
                if (GetAppStart(out original) == false)
                {
                    return false;
                }
                _set_auto_start(true);

                if (!_post_start_to_wan(original.extras))
                {
                    return false;
                }
                if (!_post_fallback_to_wan())
                {
                    return false;
                }

                if (!_switch_start())
                {
                    return false;
                }
            }
            catch (JsonException jex)
            {
                System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Change Player to Cloud Mode
        /// </summary>
        /// <param name="appstartUrl">cloud url</param>
        /// <returns>If success, return true</returns>
        public bool SetCloudMode(string appstartUrl)
        {
            // Unlike SetWanMode, auto start and the fallback entry are left untouched; only the
            // start entry is replaced by appstartUrl, keeping the desktop-mode extra, and then
            // switched to.
            try
            {
                JsonAppModeSetting original;
                if (GetAppStart(out original) == false)
                {
                    return false;
                }

                if (!_change_appstart(appstartUrl, original.extras))
                {
                    return false;
                }

                if (!_switch_start())
                {
                    return false;
                }
            }
            catch (JsonException jex)
            {
                System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Points the start entry at smil, turns auto start on and switches to it, keeping the
        /// desktop-mode extra read from the current entry.
        /// </summary>
        public bool Play(DeviceFile smil)
        {
            try
            {
                JsonAppModeSetting original;
                if (GetAppStart(out original) == false)
                {
                    return false;
                }
                _set_auto_start(true);

                // smil must not be null, since only JsonException is caught below.
                if (!_post_start(smil.ResolveBaseUri(new Uri(g_DefaultPlayUriBase)).ToString(), original.extras))
                {
                    return false;
                }

                if (!_switch_start())
                {
                    return false;
                }
            }
            catch (JsonException jex)
            {
                System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Posts smil as the start entry and switches to it, then posts the earlier item back as
        /// the start entry without switching again. Auto start is not changed here. If the final
        /// post fails, false is returned although the switch has already been made.
        /// </summary>
        public bool PlayCustom(DeviceFile smil)
        {
            try
            {
                JsonAppModeSetting original;
                if (GetAppStart(out original) == false)
                {
                    return false;
                }
                // The earlier item is the uri, or data when uri is null.
                string original_playitem = original.uri == null ? original.data : original.uri;
                if (!_post_start(smil.ResolveBaseUri(new Uri(g_DefaultPlayUriBase)).ToString(), original.extras))
                {
                    return false;
                }

                if (!_switch_start())
                {
                    return false;
                }

                if (!_post_start(original_playitem, original.extras))
                {
                    return false;
                }
            }
            catch (JsonException jex)
            {
                System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A content.serverUrl key is handled apart from the others: it becomes the start entry and
        /// is switched to at once. The remaining keys are posted as user preferences, and the
        /// commitId from that reply is posted back in a second request. Success needs the commit to
        /// return OK with a body; a missing commitId or a failed request falls through to false.
        /// </summary>
        public bool ChangeConfig(Dictionary<string, string> settings)
        {
            JsonConfigurtion post_configuration = new JsonConfigurtion();
            string post_body = null;
            string response = null;
            {
                const string key_contentUrl = "content.serverUrl";
                const string key_bootFromServer = "content.bootFromServer";
                // FirstOrDefault yields a default pair with a null key when the key is absent,
                // which the next test detects.
                var server_url = settings.FirstOrDefault(s => (s.Key == key_contentUrl));
                if (!server_url.Equals(default(KeyValuePair<string, string>)))
                {
                    JsonAppModeSetting original;
                    if (GetAppStart(out original) == false)
                    {
                        return false;
                    }
                    try
                    {
                        // Same steps as Play, but the URL is taken as given and auto start is not
                        // changed.
                        if (!_post_start(server_url.Value, original.extras))
                        {
                            return false;
                        }

                        if (!_switch_start())
                        {
                            return false;
                        }
                    }
                    catch (JsonException jex)
                    {
                        System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        return false;
                    }
                    // Both keys are removed from the caller's dictionary, so the server URL is not
                    // also written as a preference and the bootFromServer value is dropped.
                    settings.Remove(key_contentUrl);
                    if (settings.ContainsKey(key_bootFromServer))
                    {
                        settings.Remove(key_bootFromServer);
                    }
                }
                // With nothing left, the start-entry change alone counts as success; an empty
                // input also returns true without any request.
                if (settings.Count() == 0)
                {
                    return true;
                }
                // The remaining pairs become one JSON object, e.g. {"time.tzDescription":"UTC"} is
                // sent as {"userPref":{"time.tzDescription":"UTC"}}; the doubled braces are format
                // escapes.
                post_body = String.Format(
                        "{{\"userPref\":{0}}}",
                        JsonConvert.SerializeObject(settings));
                if (_try_send_http_post(m_uri.SetConfiguration, post_body, ref response) == HttpStatusCode.OK && response != null)
                {
                    try
                    {
                        post_configuration = JsonConvert.DeserializeObject<JsonConfigurtion>(response);
                    }
                    catch (JsonException jex)
                    {
                        System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        return false;
                    }
                    if (post_configuration.commitId != null)
                    {
                        // The commitId is inserted into the JSON text as is.
                        post_body = "{\"commitId\":\"" + post_configuration.commitId + "\"}";
                        if (_try_send_http_post(m_uri.CommitConfiguration, post_body, ref response) == HttpStatusCode.OK && response != null)
                        {
                            try
                            {
                                post_configuration = JsonConvert.DeserializeObject<JsonConfigurtion>(response);
                            }
                            catch (JsonException jex)
                            {
                                System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                                return false;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Builds the UPnP description address from host and port; a host that makes an invalid URI
        /// gives null instead of an exception.
        /// </summary>
        Uri IDeviceDriver.UpnpDescriptionUri()
        {
            try
            {
                return new Uri("http://" + m_uri.Host + ":" + m_uri.Port.ToString(CultureInfo.InvariantCulture) + "/upnphost/desc.xml");
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Asks the device to install a system update from a file already on it, referenced by id.
        /// Only the HTTP status is checked and the reply body is not read; any exception, including
        /// a malformed request address, gives false.
        /// </summary>
        public bool Upgrade(DeviceFile d)
        {
            try
            {
                if (d == null)
                {
                    return false;
                }
                string response = string.Empty;
                // E.g. id "abc" gives {"updatePackage":"adapi:localhost:v2/files/abc"}; the id is
                // inserted without JSON escaping.
                string post = String.Format("{{\"updatePackage\":\"adapi:localhost:v2/files/{0}\"}}", d.Id);
                if (_try_send_http_post(m_uri.installSystemUpdate, post, ref response) == HttpStatusCode.OK)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        enum TraceMessageLevel
        {
            Trace, Fail
        }

        /// <summary>
        /// Writes one line "HH:mm:ss.ff [LEVEL]\tmodule\tmessage" in local time, e.g. "14:03:07.25
        /// [FAIL]", a tab, "Adapter export_smil", a tab and "get appstart fail". A null logger
        /// makes every call a no-op, so callers may pass null.
        /// </summary>
        static private void s_write_trace_log(TraceMessageLevel tml, string module, string message, TraceListener logger)
        {
            if (logger == null)
            {
                return;
            }
            string ml = string.Empty;
            switch (tml)
            {
                case TraceMessageLevel.Trace:
                    ml = "TRACE";
                    break;
                case TraceMessageLevel.Fail:
                    ml = "FAIL";
                    break;
            }
            logger.WriteLine(string.Format("{0} [{1}]\t{2}\t{3}", DateTime.Now.ToString("HH:mm:ss.ff"), ml, module, message));
        }

        /// <summary>
        /// Writes each user preference as a "[name]: [value]" line, creating the folder first if
        /// needed. A failed request returns false; a reply that did not parse still passes
        /// _get_user_preferences but leaves userPref null, which is logged and also returns false.
        /// </summary>
        public bool ExportConfiguration(string filepath, TraceListener logger)
        {
            IEnumerable<JsonSettingPair> userPref;
            if (_get_user_preferences(out userPref, logger) == false)
            {
                return false;
            }
            try
            {
                if(userPref != null)
                {
                    if(!Directory.Exists(Path.GetDirectoryName(filepath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                    }
                    // File.WriteAllLines replaces any existing file at filepath.
                    File.WriteAllLines(filepath, userPref.Select((JsonSettingPair conf) => { return String.Format("[{0}]: [{1}]", conf.name, conf.value); }));
                    s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_config", "end", logger);
                    return true;
                }
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_config", "userPref is null", logger);
            }
            catch (Exception ex)
            {
                string output = "Export config path: " + ex.Message;
                System.Console.WriteLine(output);
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_config", output, logger);
            }
            return false;
        }

        /// <summary>
        /// Saves the SMIL file the start entry points at. A failed read or an entry with an error
        /// gives false; an entry with no uri gives true with nothing written. A uri on the device's
        /// local user-data path is looked up in the file listing and fetched from its download
        /// address; any other uri is downloaded directly. Download and folder errors are logged and
        /// give false.
        /// </summary>
        public bool ExportActiveSmil(string targetFilePath, TraceListener logger)
        {
            s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_smil", "start", logger);
            JsonAppModeSetting appConfig;
            if (GetAppStart(out appConfig) == false || String.IsNullOrEmpty(appConfig.error) == false)
            {
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_smil", "get appstart fail", logger);
                return false;
            }
            // An empty start uri is not treated as an error: nothing is downloaded and true is
            // returned, although a FAIL line is logged.
            if (String.IsNullOrEmpty(appConfig.uri))
            {
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_smil", "appstart uri is NULL", logger);
                return true;
            }
            try
            {
                string file_uri = String.Empty;
                if (appConfig.uri.IndexOf("localhost:8080/v2/user-data/") > 0)
                {
                    string playFileName = Path.GetFileName(appConfig.uri);
                    if(String.IsNullOrEmpty(playFileName))
                    {
                        return false;
                    }
                    // If the listing fails it is null and FirstOrDefault throws
                    // ArgumentNullException, which the catch below turns into false.
                    DeviceFile df = (_player_file_list()).FirstOrDefault(f => f.Name == playFileName);
                    if (df == null)
                    {
                        return false;
                    }
                    file_uri = m_uri.DownloadFileUri(Path.Combine(g_ContentUriBase, df.RelativePath));
                }
                else
                {
                    file_uri = appConfig.uri;
                    targetFilePath = Path.Combine(Path.GetDirectoryName(targetFilePath), Path.GetFileName(appConfig.uri));
                }
                if (!Directory.Exists(Path.GetDirectoryName(targetFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                }
                using (var client = new WebClient())
                {
                    client.DownloadFile(file_uri, targetFilePath);
                }
                s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_smil", "end", logger);
                return true;
            }
            catch (Exception ex)
            {
                string output = "Export smil: " + ex.Message;
                System.Console.WriteLine(output);
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_smil", output, logger);
            }
            return false;
        }

        /// <summary>
        /// Writes model, firmware and factory properties as three sections, then an optional
        /// device-time section, to filepath. Parts that could not be read are null and give empty
        /// sections. A failed time request or an unparsable reply is logged and the file is still
        /// written.
        /// </summary>
        public bool ExportDeviceInfo(string filepath, TraceListener logger)
        {
            s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_deviceinfo", "start", logger);
            PlayerSystemInfo systemInfo;
            if (_get_player_systemInfo(out systemInfo) == false)
            {
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_deviceinfo", "get player systeminfo fail", logger);
                return false;
            }
            if (systemInfo == null)
            {
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_deviceinfo", "systeminfo is null", logger);
                return false;
            }
            List<string> exportInfo = new List<string>();
            exportInfo.Add("========================= ModelInfo ========================");
            // The property lists are lazy, so a throwing getter surfaces here during AddRange,
            // outside any try.
            exportInfo.AddRange(_property_to_format_string(systemInfo.ModelInfo));
            exportInfo.Add("========================= FirmwareInfo ========================");
            exportInfo.AddRange(_property_to_format_string(systemInfo.FirmwareInfo));
            exportInfo.Add("========================= FactoryInfo ========================");
            exportInfo.AddRange(_property_to_format_string(systemInfo.FactoryInfo));

            s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_deviceinfo", "get device time", logger);
            string tzresponse = string.Empty;
            if (_try_send_http_get(m_uri.AndroidAPI("java.util.Calendar", "getInstance"), string.Empty, ref tzresponse) == HttpStatusCode.OK && tzresponse != null)
            {
                try
                {
                    JsonCalendar timezone = JsonConvert.DeserializeObject<JsonCalendar>(tzresponse);
                    timezone.fields.GetDateTime();
                    exportInfo.Add("========================= Device time ========================");
                    exportInfo.Add(String.Format("[Timezone ID]: [{0}]", timezone.timeZone.ID));
                    // DateTime.ToString uses the current culture, so this line's format follows
                    // the local machine's settings.
                    exportInfo.Add(timezone.fields.GetDateTime().ToString()); 
                }
                catch (JsonException jex)
                {
                    string output = "Json Deserialization Error: " + jex.Message;
                    System.Console.WriteLine(output);
                    s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_deviceinfo", output, logger);
                }
            }
            else
            {
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_deviceinfo", "get device time fail", logger);
            }

            try
            {
                if(!Directory.Exists(Path.GetDirectoryName(filepath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                }
                File.WriteAllLines(filepath, exportInfo);
                s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_deviceinfo", "end", logger);
                return true;
            }
            catch (Exception ex)
            {
                string output = "Export deviceinfo path: " + ex.Message;
                System.Console.WriteLine(output);
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_deviceinfo", output, logger);
            }
            return false;
        }

        /// <summary>
        /// Downloads the screenshot address straight to filepath with WebClient, replacing any file
        /// there; any error, including a folder that cannot be created, is printed, logged and
        /// gives false.
        /// </summary>
        public bool ExportDeviceScreenshot(string filepath, TraceListener logger)
        {
            s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_device_screenshot", "start", logger);
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(filepath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                }
                using (var client = new WebClient())
                {
                    client.DownloadFile(m_uri.Screenshot, filepath);
                }
                s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_device_screenshot", "end", logger);
                return true;
            }
            catch (Exception ex)
            {
                string output = "Export device screenshot: " + ex.Message;
                System.Console.WriteLine(output);
                s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_device_screenshot", output, logger);
            }
            return false;
        }

        /// <summary>
        /// The virtual device ID request must succeed before iCareInfo is created. The enabled flag
        /// comes from the user preferences, where an empty value means false. A reply that does not
        /// parse returns false with iCareInfo already created and holding the flag.
        /// </summary>
        public bool GetZennoLixCareInfo(out ZennoLixCareInfo iCareInfo)
        {
            iCareInfo = null;
            string response = string.Empty;
            if (_try_send_http_get(m_uri.ZennoLixCareVirtualDeviceID, string.Empty, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }

            iCareInfo = new ZennoLixCareInfo();
            {
                var zennolixCareEnabledValue = _get_iadeacare_enable_status();
                if(String.IsNullOrEmpty(zennolixCareEnabledValue))
                {
                    iCareInfo.IsEnabled = false;
                }
                else
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case.
                    iCareInfo.IsEnabled = System.Convert.ToBoolean(zennolixCareEnabledValue);
                }
            }
            try
            {
                JsonZennoLixCareVirtualID deviceID = JsonConvert.DeserializeObject<JsonZennoLixCareVirtualID>(response);
                iCareInfo.VirtualDeviceID = deviceID.value;
            }
            catch (JsonException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Completion is judged only by the two adapters holding different access tokens; no
        /// request is sent.
        /// </summary>
        public bool IsDeviceRebootCompleted(Adapter originalAdaptor)
        {
            if (originalAdaptor == null)
            {
                throw new ArgumentNullException();
            }
            return (originalAdaptor.m_uri.AccessToken != m_uri.AccessToken);
        }

        /// <summary>
        /// Lists string, string[] and value-type properties in that order, one "[name]: [value]"
        /// line each. A null obj lists nothing. A null value-type result, or an array that is not
        /// a string[], throws.
        /// </summary>
        private IEnumerable<string> _property_to_format_string(Object obj)
        {
            if (obj == null) { return Enumerable.Empty<string>(); }
            // GetProperties lists public instance and static properties; the three queries are
            // lazy, so getters run only when the caller enumerates the result.
            System.Reflection.PropertyInfo[] properties = obj.GetType().GetProperties();
            var _string =
                    from pi in properties
                    where pi.PropertyType == typeof(string) && (pi.GetGetMethod() != null)
                    select String.Format("[{0}]: [{1}]", pi.Name, (string)pi.GetValue(obj, null));
            var _array =
                    from pi in properties
                    where pi.PropertyType.IsArray && (pi.GetGetMethod() != null)
                    select String.Format("[{0}]: [{1}]", pi.Name, String.Join(", ", (string[])pi.GetValue(obj, null)));
            var _value =
                    from pi in properties
                    where pi.PropertyType.IsValueType && (pi.GetGetMethod() != null)
                    select String.Format("[{0}]: [{1}]", pi.Name, pi.GetValue(obj, null).ToString());

            // Concat keeps the groups in order, e.g. a string Name, a string[] Tags and an int
            // Port give [Name]: [x], then [Tags]: [a, b], then [Port]: [8080].
            return _string.Concat(_array).Concat(_value);
        }

        // HTTP post
        private HttpStatusCode _send_http_post(string uri, string post, ref string response_body, int retry_interval, int retry = g_Retry)
        {
            // Unlike the Try helpers below, this passes a retry interval and a caller-chosen retry
            // count instead of m_HttpWebRequestRetry. Every helper builds a Uri from the string,
            // which throws on a malformed address.
            return Http.Post(
                new Uri(uri),
                post,
                m_HttpWebRequestTimeout, retry, retry_interval,
                ref response_body);
        }

        private HttpStatusCode _try_send_http_post(string uri, string post, ref string response_body)
        {
            // Used by most requests; passes the instance timeout and retry count.
            return Http.TryPost(
                new Uri(uri),
                post,
                m_HttpWebRequestTimeout, m_HttpWebRequestRetry,
                ref response_body);
        }
        private HttpStatusCode _try_send_http_get(string uri, string post, ref string response_body)
        {
            // The post argument is handed to Http.TryGet as well; callers pass an empty string
            // except the audio query in GetSettings.
            return Http.TryGet(
                new Uri(uri),
                post,
                m_HttpWebRequestTimeout, m_HttpWebRequestRetry,
                ref response_body);
        }

        // upload file
        private bool _upload_file(string source, DeviceFile target, ref string body, CheckAbortDelegate isAbort)
        {
            JsonFileResource upload_source = new JsonFileResource();
            // Nothing is sent for a target without an id, which returns false. A zero
            // TransferedSize starts a fresh multipart upload; a positive one adds the pair "seek"
            // and the byte offset, e.g. "1048576", so the transfer continues from there. Both
            // calls use g_TimeoutRequest rather than the instance timeout.
            if (target.Id.Equals(string.Empty) == false)
            {
                if (target.TransferedSize == 0)
                {
                    if (Http.UploadByMultipart(new FileInfo(source), new Uri(m_uri.FileUpload(target.Id)), target.Name, (target.TransferedSize), g_TimeoutRequest, ref body, isAbort) == false)
                    {
                        return false;
                    }
                }
                else
                {
                    string[] param = new string[2] { "seek", target.TransferedSize.ToString(CultureInfo.InvariantCulture) };
                    if (Http.UploadByMultipart(new FileInfo(source), param, new Uri(m_uri.FileUpload(target.Id)), target.Name, (target.TransferedSize), g_TimeoutRequest, ref body, isAbort) == false)
                    {
                        return false;
                    }
                }
                // A null reply after a successful upload gives false. Success needs a valid
                // resource whose completed flag is set; an invalid or incomplete one is printed
                // and gives false.
                if (body != null)
                {
                    try
                    {
                        upload_source = JsonConvert.DeserializeObject<JsonFileResource>(body);
                    }
                    catch (JsonException jex)
                    {
                        System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                        return false;
                    }
                    if(!upload_source.IsValid())
                    {
                        System.Console.WriteLine("Upload Error.");
                    }
                    else
                    {
                        if(!upload_source.completed)
                        {
                            System.Console.WriteLine("Upload Error: Not Completed");
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        // list player file (excludes: hidden,root,folder)
        private DeviceFile[] _player_file_list()
        {
            // Returns null when the find request is not OK, and an empty array when the reply is
            // missing or does not parse. Otherwise it keeps the valid items whose date parses and
            // whose downloadPath begins with "/user-data/"; every kept entry is typed
            // FileType.File.
            List<DeviceFile> files = new List<DeviceFile>();
            JsonFileFind find = new JsonFileFind();
            // maxResults and pageToken are sent empty and only this one request is made.
            string find_post = "maxResults=&pageToken=";
            string response_find = null;
            if (_try_send_http_post(m_uri.FileFind, find_post, ref response_find) != HttpStatusCode.OK)
            {
                return null;
            }
            if (response_find != null)
            {
                try
                {
                    find = JsonConvert.DeserializeObject<JsonFileFind>(response_find);
                }
                catch (JsonException jex)
                {
                    System.Console.WriteLine("Json Deserialization Error: " + jex.Message);
                    return files.ToArray();
                }
                foreach (JsonFileResource file in find.items)
                {
                    if (file.IsValid())
                    {
                        DateTime time;
                        // A date that fails invariant-culture parsing drops the item. E.g.
                        // "/user-data/ads/a.mp4" gives directory "\ads" and name "a.mp4" on
                        // Windows, and "/user-data/a.mp4" gives directory "\".
                        if (DateTime.TryParse(file.modifiedDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out time) && file.downloadPath.StartsWith(g_ContentUriBase, StringComparison.Ordinal))
                        {
                            // Only the leading "/user-data/" is cut off.
                            files.Add(new DeviceFile(Path.GetDirectoryName("/" + file.downloadPath.Substring(g_ContentUriBase.Length)), Path.GetFileName(file.downloadPath), FileType.File, file.fileSize, file.transferredSize, time, file.id));
                        }
                    }
                }
            }
            return files.ToArray();
        }
        /// <summary>
        /// enable is inverted into disableAutoStart, so true posts "value":false. True is returned
        /// only when the reply lists a disableAutoStart setting; the callers here ignore the
        /// result.
        /// </summary>
        private bool _set_auto_start(bool enable)
        {
            JsonSettings player_settings = new JsonSettings();
            string post_body = "{\"settings\":[{\"name\":\"disableAutoStart\",\"value\":" + (!enable).ToString().ToLowerInvariant() + "}]}";
            string response = string.Empty;
            if (_try_send_http_post(m_uri.SettingUpdate, post_body, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                player_settings = JsonConvert.DeserializeObject<JsonSettings>(response);
            }
            catch (JsonException)
            {
                return false;
            }
            if (!player_settings.Contain("disableAutoStart"))
            {
                return false;
            }
            return true;
        }

        //player info from root
        private bool _get_player_systemInfo(out PlayerSystemInfo systemInfo)
        {
            // Each part is fetched separately and kept only if it parsed; true means at least one
            // part is present.
            systemInfo = new PlayerSystemInfo();
            PlayerFirmwareInfo firmwareInfo = null;
            if (_get_player_firmwareInfo(out firmwareInfo))
            {
                systemInfo.FirmwareInfo = firmwareInfo;
            }
            PlayerModelInfo modelInfo = null;
            if (_get_player_model_info(out modelInfo))
            {
                systemInfo.ModelInfo = modelInfo;
            }
            PlayerFactoryInfo playerInfo = null;
            if (_get_player_factory_info(out playerInfo))
            {
                systemInfo.FactoryInfo = playerInfo;
            }
            return systemInfo.FirmwareInfo != null || systemInfo.ModelInfo != null || systemInfo.FactoryInfo != null;
        }

        /// <summary>
        /// This and the two readers below follow one rule: a null out value and false on a non-OK
        /// status, a missing body or a JSON error.
        /// </summary>
        private bool _get_player_firmwareInfo(out PlayerFirmwareInfo firmwareInfo)
        {
            firmwareInfo = null;
            string response = string.Empty;
            if (_try_send_http_get(m_uri.FirmwareInfo, string.Empty, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                firmwareInfo = JsonConvert.DeserializeObject<PlayerFirmwareInfo>(response);
            }
            catch (JsonException)
            {
                return false;
            }
            return true;
        }
        private bool _get_player_factory_info(out PlayerFactoryInfo playerInfo)
        {
            playerInfo = null;
            string response = string.Empty;
            if (_try_send_http_get(m_uri.PlayerInfo, string.Empty, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                playerInfo = JsonConvert.DeserializeObject<PlayerFactoryInfo>(response);
            }
            catch (JsonException)
            {
                return false;
            }
            return true;
        }

        private bool _get_player_model_info(out PlayerModelInfo modelInfo)
        {
            modelInfo = null;
            string response = string.Empty;
            if (_try_send_http_get(m_uri.ModelInfo, string.Empty, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                modelInfo = JsonConvert.DeserializeObject<PlayerModelInfo>(response);
            }
            catch (JsonException)
            {
                return false;
            }
            return true;
        }

        private bool _post_start_to_wan(List<JsonAppModeExtraSetting> extra_settings = null)
        {
            // Posts a start entry with a fixed WAN playlist address and the given extras; a null
            // list leaves the new object's own extras. Success needs an OK reply that parses with
            // the app-mode converter and passes IsValid.
            JsonAppModeSetting post_start_result = new JsonAppModeSetting();
            JsonAppModeSetting post_source = new JsonAppModeSetting();
            post_source.packageName = "com.zennolix.player";
            post_source.className = "com.zennolix.player.SmilActivity";
            post_source.action = "android.intent.action.VIEW";
            post_source.uri = "http://api.wanservice.example/v2stream/playlists/START";
            post_source.type = "";
            if (extra_settings != null)
            {
                post_source.extras = extra_settings;
            }
            string post_content = JsonConvert.SerializeObject(post_source);
            string response = string.Empty;
            if (_try_send_http_post(m_uri.AppStart, post_content, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                post_start_result = JsonConvert.DeserializeObject<JsonAppModeSetting>(response, new JsonSerializerSettings()
                {
                    Converters =
                    {
                        new JsonAppModeSettingConverter()
                    }
                });
            }
            catch (JsonException)
            {
                return false;
            }
            if (!post_start_result.IsValid())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same request as _post_start but with the caller's uri, returning IsValid of the parsed
        /// reply directly; a JsonException falls through to false.
        /// </summary>
        private bool _change_appstart(string uri, List<JsonAppModeExtraSetting> extra_settings = null)
        {
            JsonAppModeSetting post_source = new JsonAppModeSetting();
            post_source.packageName = "com.zennolix.player";
            post_source.className = "com.zennolix.player.SmilActivity";
            post_source.action = "android.intent.action.VIEW";
            post_source.uri = uri;
            post_source.type = "";
            if (extra_settings != null)
            {
                post_source.extras = extra_settings;
            }
            string post_content = JsonConvert.SerializeObject(post_source);
            string response = string.Empty;
            if (_try_send_http_post(m_uri.AppStart, post_content, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                return JsonConvert.DeserializeObject<JsonAppModeSetting>(response, new JsonSerializerSettings()
                {
                    Converters =
                    {
                        new JsonAppModeSettingConverter()
                    }
                }).IsValid();
            }
            catch (JsonException)
            {
            }
            return false;
        }
        /// <summary>
        /// Sets the fallback entry to a fixed local SMIL file; unlike the start posts, the body is
        /// form-encoded rather than JSON, with the uri left unescaped.
        /// </summary>
        private bool _post_fallback_to_wan()
        {
            JsonAppModeSetting apps_fallback = new JsonAppModeSetting();
            string post_content = "packageName=com.zennolix.player&className=com.zennolix.player.SmilActivity&action=android.intent.action.VIEW&uri=http://localhost:8080/v2/ext-storage/Android/data/com.wanservice.app/files/cloudfiles/file/SMIL/index.smil&type=";
            string response = string.Empty;
            if (_try_send_http_post(m_uri.AppFallback, post_content, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                apps_fallback = JsonConvert.DeserializeObject<JsonAppModeSetting>(response, new JsonSerializerSettings()
                {
                    Converters =
                    {
                        new JsonAppModeSettingConverter()
                    }
                });
            }
            catch (JsonException)
            {
                return false;
            }
            if (!apps_fallback.IsValid())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Posts play_item as the start entry with the player's SMIL activity and the given extras.
        /// Play, PlayCustom and ChangeConfig call this before _switch_start.
        /// </summary>
        private bool _post_start(string play_item, List<JsonAppModeExtraSetting> extra_settings = null)
        {
            JsonAppModeSetting post_start_result = new JsonAppModeSetting();
            JsonAppModeSetting post_source = new JsonAppModeSetting();
            post_source.packageName = "com.zennolix.player";
            post_source.className = "com.zennolix.player.SmilActivity";
            post_source.action = "android.intent.action.VIEW";
            post_source.uri = play_item;
            post_source.type = "";
            if (extra_settings != null)
            {
                post_source.extras = extra_settings;
            }
            string post_content = JsonConvert.SerializeObject(post_source);
            string response = string.Empty;
            if (_try_send_http_post(m_uri.AppStart, post_content, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                post_start_result = JsonConvert.DeserializeObject<JsonAppModeSetting>(response, new JsonSerializerSettings()
                {
                    Converters =
                    {
                        new JsonAppModeSettingConverter()
                    }
                });
            }
            catch (JsonException)
            {
                return false;
            }
            if (!post_start_result.IsValid())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Asks the device to switch to its start entry, with ifModifiedSince sent empty. Success
        /// needs an OK reply that parses and passes IsValid, and every caller's last step depends
        /// on this check.
        /// </summary>
        private bool _switch_start()
        {
            JsonAppModeSetting switch_result = new JsonAppModeSetting();
            string post_content = "mode=start&ifModifiedSince=";
            string response = string.Empty;
            if (_try_send_http_post(m_uri.SwitchApp, post_content, ref response) != HttpStatusCode.OK || response == null)
            {
                return false;
            }
            try
            {
                switch_result = JsonConvert.DeserializeObject<JsonAppModeSetting>(response, new JsonSerializerSettings()
                {
                    Converters =
                    {
                        new JsonAppModeSettingConverter()
                    }
                });
            }
            catch (JsonException)
            {
                return false;
            }
            if (!switch_result.IsValid())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns false only when the request fails; a reply that does not parse is printed and
        /// logged but still returns true with userPref null, so callers must test userPref. The
        /// start trace line uses the export_config module name for every caller and is skipped when
        /// logger is null.
        /// </summary>
        private bool _get_user_preferences(out IEnumerable<JsonSettingPair> userPref, TraceListener logger = null)
        {
            userPref = null;
            s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_config", "start", logger);
            string response_string = string.Empty;
            HttpStatusCode responseCode = _try_send_http_get(m_uri.ExportConfig, string.Empty, ref response_string);
            if (responseCode != HttpStatusCode.OK || response_string == null)
            {
                if(logger != null)
                {
                    s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_config", "api calls fail. HttpStatusCode: " + responseCode.ToString(), logger);
                }
                return false;
            }
            try
            {
                if (logger != null)
                {
                    s_write_trace_log(TraceMessageLevel.Trace, "Adapter export_config", "deserialize api result", logger);
                }
                JsonConfigurtion toExport = JsonConvert.DeserializeObject<JsonConfigurtion>(response_string);
                userPref = toExport.userPref;
            }
            catch (JsonException jex)
            {
                string output = "Json Deserialization Error: " + jex.Message;
                System.Console.WriteLine(output);
                if(logger != null)
                {
                    s_write_trace_log(TraceMessageLevel.Fail, "Adapter export_config", output, logger);
                }
            }
            return true;
        }

        /// <summary>
        /// Turns a device level into a fraction of ANDROID_MAX_AUDIO_INDEX, e.g. index 10 gives
        /// 10/15 ≈ 0.667.
        /// </summary>
        private double _get_sound_ratio(double x)
        {
            double max_sound_index = ANDROID_MAX_AUDIO_INDEX;
            return (_get_sound_index(x)/max_sound_index);
        }
        /// <summary>
        /// Inverts a curve of 4 dB per step: a = ln(1/x)/ln(10^(4/20)) counts the steps below full
        /// level, so x = 1 gives a = 0 and index 15, and x = 0.1 (−20 dB) gives a = 5 and index 10.
        /// </summary>
        private int _get_sound_index(double x)
        {
            int audio_index = 0;
            // The division is done on integers before the conversion to double, and 60 / 15 = 4
            // exactly.
            double dB = DB_RANGE / ANDROID_MAX_AUDIO_INDEX;
            double a = Math.Log(1 / x) / Math.Log(Math.Pow(10, dB / 20));
            audio_index = ANDROID_MAX_AUDIO_INDEX - (int)Math.Round(a);
            // Only the lower end is clamped: a result below 0 becomes 0, while an x above 1 gives
            // an index above 15.
            if(audio_index < 0)
            {
                audio_index = 0;
            }
            return audio_index;
        }

        /// <summary>
        /// Looks up the enable flag under the app.settings key first, and under
        /// service.icare.enabled only when the first key is absent. Returns the raw value, or an
        /// empty string when neither key exists or the preferences cannot be read. A null userPref
        /// from an unparsable reply makes Where throw, and the empty catch turns that into an empty
        /// string too.
        /// </summary>
        private string _get_iadeacare_enable_status()
        {
            try
            {
                IEnumerable<JsonSettingPair> userPref;
                if (_get_user_preferences(out userPref))
                {
                    var _iadeacare_enabled = userPref.Where(s => (s.name == "app.settings.com.zennolix.icareservice.enabled")).FirstOrDefault();
                    if (_iadeacare_enabled == null)
                    {
                        _iadeacare_enabled = userPref.Where(s => (s.name == "service.icare.enabled")).FirstOrDefault();
                        if (_iadeacare_enabled != null)
                        {
                            return _iadeacare_enabled.value;
                        }
                    }
                    else
                    {
                        return _iadeacare_enabled.value;
                    }
                }
            }
            catch { }
            return String.Empty;
        }
    }
}
