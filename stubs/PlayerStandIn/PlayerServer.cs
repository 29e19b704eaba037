// Stand-in for the signage player that the ZennoLix driver (Adapi20 Adapter) manages over HTTP.
// It answers every address AdUri names on 127.0.0.1, keeps what the driver writes in memory and
// serves the device's own facts from player.json beside it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlayerStandIn
{
    public class PlayerServer : IDisposable
    {
        private class StoredFile
        {
            public string Id;
            public string DownloadPath;
            public string MimeType;
            public string ModifiedDate;
            public long FileSize;
            public MemoryStream Data = new MemoryStream();

            public JObject ToJson()
            {
                return new JObject
                {
                    ["id"] = Id, ["downloadPath"] = DownloadPath, ["mimeType"] = MimeType, ["modifiedDate"] = ModifiedDate,
                    ["fileSize"] = FileSize, ["transferredSize"] = Data.Length, ["completed"] = Data.Length >= FileSize,
                };
            }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly JObject facts;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        private readonly Dictionary<string, JObject> stagedPrefs = new Dictionary<string, JObject>();
        private readonly JObject userPref;
        private readonly JObject settings = new JObject { ["disableAutoStart"] = false };
        private JObject appStart;
        private int wrongPasswords;
        private DateTime lockedUntil = DateTime.MinValue;
        private readonly string password;

        public JObject AppStart { get { lock (gate) { return appStart; } } }
        public JObject Fallback { get; private set; }
        public string Mode { get; private set; }
        public string InstalledUpdate { get; private set; }
        public bool AutoStartDisabled { get { lock (gate) { return (bool)settings["disableAutoStart"]; } } }

        private PlayerServer(int port, JObject facts)
        {
            this.facts = facts;
            password = (string)facts["password"] ?? string.Empty;
            userPref = (JObject)facts["userPref"].DeepClone();
            appStart = (JObject)facts["appStart"].DeepClone();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static PlayerServer Start(int port, string factsPath)
        {
            var server = new PlayerServer(port, JObject.Parse(File.ReadAllText(factsPath)));
            server.listener.Start();
            server.listener.BeginGetContext(server.OnContext, null);
            return server;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string factsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player.json");
            using (Start(port, factsPath))
            {
                Console.WriteLine("Player stand-in on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            byte[] reply;
            string contentType = "application/json";
            try
            {
                lock (gate)
                {
                    object answer = Route(context.Request, ref status);
                    if (answer is byte[]) { reply = (byte[])answer; contentType = "application/octet-stream"; }
                    else { reply = Encoding.UTF8.GetBytes(answer is JToken ? ((JToken)answer).ToString(Formatting.None) : Convert.ToString(answer)); }
                }
            }
            catch (Exception ex)
            {
                status = 500;
                reply = Encoding.UTF8.GetBytes(new JObject { ["error"] = ex.Message }.ToString());
            }
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private static JObject Error(ref int status, int code, string error)
        {
            status = code;
            return new JObject { ["error"] = error };
        }

        private object Route(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            if (path == "/v2/oauth2/token" && request.HttpMethod == "POST")
            {
                return Login(ReadForm(request), ref status);
            }
            if (path.StartsWith("/v2/user-data/", StringComparison.Ordinal))
            {
                string downloadPath = Uri.UnescapeDataString(path.Substring(3));
                StoredFile stored = files.Values.FirstOrDefault(f => f.DownloadPath == downloadPath && f.Data.Length >= f.FileSize);
                return stored == null ? (object)Error(ref status, 404, "not_found") : stored.Data.ToArray();
            }
            if (!tokens.Contains(request.QueryString["access_token"] ?? string.Empty))
            {
                return Error(ref status, 401, "invalid_token");
            }
            if (path.StartsWith("/v2/android/", StringComparison.Ordinal))
            {
                JToken value = facts["android"][path.Substring("/v2/android/".Length)];
                return value == null ? Error(ref status, 404, "not_found") : (object)value;
            }
            if (path.StartsWith("/v2/files/", StringComparison.Ordinal) && path.EndsWith("/upload", StringComparison.Ordinal))
            {
                string id = Uri.UnescapeDataString(path.Substring(10, path.Length - 10 - 7));
                return Upload(id, request, ref status);
            }
            switch (request.HttpMethod + " " + path)
            {
                case "POST /v2/files/new": return NewFile(ReadForm(request));
                case "POST /v2/files/find": return new JObject { ["items"] = new JArray(files.Values.Select(f => f.ToJson())) };
                case "POST /v2/files/delete":
                    return files.Remove(ReadForm(request)["id"] ?? string.Empty) ? new JObject() : Error(ref status, 404, "not_found");
                // A real player restarts the device here, but this one only forgets every issued
                // token, so the driver must log in again while files, preferences and app settings
                // stay as they were.
                case "POST /v2/hardware/reboot":
                    tokens.Clear();
                    return new JObject();
                case "GET /v2/hardware/display": return facts["display"];
                case "GET /v2/hardware/audio": return facts["audio"];
                case "GET /v2/schedule/reboot": return facts["scheduleReboot"];
                case "GET /v2/info/model": return facts["modelInfo"];
                case "GET /v2/info/firmware": return facts["firmwareInfo"];
                case "GET /v2/info/factory": return facts["factoryInfo"];
                case "GET /v2/care/virtualDeviceId": return new JObject { ["value"] = facts["virtualDeviceId"] };
                case "GET /v2/screenshot": return Screenshot();
                case "GET /v2/app/start": return appStart;
                case "POST /v2/app/start":
                    appStart = JObject.Parse(ReadBody(request));
                    return appStart;
                case "POST /v2/app/fallback":
                    NameValueCollection form = ReadForm(request);
                    Fallback = new JObject();
                    foreach (string key in form.AllKeys) { Fallback[key] = form[key]; }
                    return Fallback;
                case "POST /v2/app/switch":
                    Mode = ReadForm(request)["mode"];
                    return appStart;
                case "POST /v2/settings/update":
                    foreach (JObject pair in JObject.Parse(ReadBody(request))["settings"]) { settings[(string)pair["name"]] = pair["value"]; }
                    return new JObject { ["settings"] = new JArray(settings.Properties().Select(p => new JObject { ["name"] = p.Name, ["value"] = p.Value })) };
                case "GET /v2/configuration": return Preferences();
                case "POST /v2/configuration/set":
                    string commitId = Guid.NewGuid().ToString("N");
                    stagedPrefs[commitId] = (JObject)JObject.Parse(ReadBody(request))["userPref"];
                    return new JObject { ["commitId"] = commitId };
                case "POST /v2/configuration/commit":
                    JObject staged;
                    if (!stagedPrefs.TryGetValue((string)JObject.Parse(ReadBody(request))["commitId"] ?? string.Empty, out staged))
                    {
                        return Error(ref status, 400, "unknown_commit");
                    }
                    userPref.Merge(staged);
                    stagedPrefs.Clear();
                    return Preferences();
                // A real player installs the package, but this one only records the download path
                // of the fully uploaded file whose id follows the last slash.
                case "POST /v2/system/update":
                    string package = (string)JObject.Parse(ReadBody(request))["updatePackage"] ?? string.Empty;
                    StoredFile update;
                    if (!files.TryGetValue(package.Substring(package.LastIndexOf('/') + 1), out update) || update.Data.Length < update.FileSize)
                    {
                        return Error(ref status, 400, "invalid_package");
                    }
                    InstalledUpdate = update.DownloadPath;
                    return new JObject();
            }
            return Error(ref status, 404, "not_found");
        }

        private JObject Login(NameValueCollection form, ref int status)
        {
            if (DateTime.UtcNow < lockedUntil)
            {
                JObject locked = Error(ref status, 400, "invalid_client");
                locked["retry_timeout"] = (int)Math.Ceiling((lockedUntil - DateTime.UtcNow).TotalSeconds);
                return locked;
            }
            string given = form["password"] ?? string.Empty;
            if (password.Length > 0 && given != password)
            {
                // Only a password that was given counts towards the lockout.
                if (given.Length > 0 && ++wrongPasswords >= (int)facts["maxWrongPasswords"])
                {
                    wrongPasswords = 0;
                    lockedUntil = DateTime.UtcNow.AddSeconds((int)facts["lockoutSeconds"]);
                }
                return Error(ref status, 401, "invalid_client");
            }
            wrongPasswords = 0;
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return new JObject { ["access_token"] = token, ["token_type"] = "bearer" };
        }

        private JObject NewFile(NameValueCollection form)
        {
            var stored = new StoredFile
            {
                Id = Guid.NewGuid().ToString("N"),
                DownloadPath = form["downloadPath"],
                MimeType = form["mimeType"],
                ModifiedDate = form["modifiedDate"],
                FileSize = long.Parse(form["fileSize"]),
            };
            files[stored.Id] = stored;
            return stored.ToJson();
        }

        /// <summary>
        /// Writes the file part at "seek" (0 when absent), dropping what stood after it.
        /// </summary>
        private JObject Upload(string id, HttpListenerRequest request, ref int status)
        {
            string boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=", StringComparison.Ordinal) + 9);
            Dictionary<string, byte[]> parts = ReadMultipart(ReadBytes(request), boundary);
            StoredFile stored;
            if (!files.TryGetValue(id, out stored))
            {
                return Error(ref status, 404, "not_found");
            }
            long seek = parts.ContainsKey("seek") ? long.Parse(Encoding.UTF8.GetString(parts["seek"])) : 0;
            if (seek > stored.Data.Length || !parts.ContainsKey("file"))
            {
                return Error(ref status, 400, "bad_upload");
            }
            stored.Data.SetLength(seek);
            stored.Data.Position = seek;
            stored.Data.Write(parts["file"], 0, parts["file"].Length);
            return stored.ToJson();
        }

        private JObject Preferences()
        {
            return new JObject { ["userPref"] = new JArray(userPref.Properties().Select(p => new JObject { ["name"] = p.Name, ["value"] = p.Value })) };
        }

        /// <summary>
        /// A real player captures its screen, but this one returns a blank PNG of the width and
        /// height given under screenshot in player.json.
        /// </summary>
        private byte[] Screenshot()
        {
            using (var image = new Bitmap((int)facts["screenshot"]["width"], (int)facts["screenshot"]["height"]))
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        private static byte[] ReadBytes(HttpListenerRequest request)
        {
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            return Encoding.UTF8.GetString(ReadBytes(request));
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            return HttpUtility.ParseQueryString(ReadBody(request));
        }

        /// <summary>
        /// The parts of a multipart/form-data body by their names.
        /// </summary>
        private static Dictionary<string, byte[]> ReadMultipart(byte[] body, string boundary)
        {
            var parts = new Dictionary<string, byte[]>();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int headStart = start + delimiter.Length + 2;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headStart);
                if (headEnd < 0) { break; }
                int next = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + boundary), headEnd);
                if (next < 0) { break; }
                string head = Encoding.UTF8.GetString(body, headStart, headEnd - headStart);
                int nameAt = head.IndexOf("name=\"", StringComparison.Ordinal) + 6;
                string name = head.Substring(nameAt, head.IndexOf('"', nameAt) - nameAt);
                parts[name] = new byte[next - headEnd - 4];
                Array.Copy(body, headEnd + 4, parts[name], 0, parts[name].Length);
                start = next + 2;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) { j++; }
                if (j == pattern.Length) { return i; }
            }
            return -1;
        }
    }
}
