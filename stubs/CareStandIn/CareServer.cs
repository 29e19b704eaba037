// Stand-in for the cloud care service that the ZennoLix.Weblib adapters call. It answers their paths
// on 127.0.0.1 in the service's reply envelope, keeps the tokens it issues, security data and tasks
// in memory, and reads supers, applications, accounts, users, virtual devices and licences from
// care.json beside it. It also answers the signage web service's network query from the same file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CareStandIn
{
    public class CareServer : IDisposable
    {
        private class Failure : Exception
        {
            public readonly int Status;

            public Failure(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly JObject data;
        private readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> securityData = new Dictionary<string, string>();

        /// <summary>
        /// Every task written, in order.
        /// </summary>
        public readonly List<JObject> Tasks = new List<JObject>();

        private CareServer(int port, JObject data)
        {
            this.data = data;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static CareServer Start(int port, string dataPath)
        {
            var server = new CareServer(port, JObject.Parse(File.ReadAllText(dataPath)));
            server.listener.Start();
            server.listener.BeginGetContext(server.OnContext, null);
            return server;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            using (Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "care.json")))
            {
                Console.WriteLine("Care service stand-in on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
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
            var reply = new JObject { ["code"] = 0, ["message"] = "ok", ["data"] = null };
            JToken answer = reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (gate)
                {
                    reply["data"] = Route(context.Request, body.Length > 0 ? JToken.Parse(body) : new JObject(), reply);
                }
                if (context.Request.Url.AbsolutePath == "/v2stream/networks")
                {
                    // The signage web service answers with the bare list, not in the envelope.
                    answer = reply["data"];
                }
            }
            catch (Failure failure)
            {
                status = failure.Status;
                reply["code"] = status;
                reply["message"] = failure.Message;
            }
            catch (Exception ex)
            {
                status = 400;
                reply["code"] = status;
                reply["message"] = ex.Message;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private JToken Route(HttpListenerRequest request, JToken body, JObject reply)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string route = request.HttpMethod + " " + string.Join("/", path);
            switch (route)
            {
                case "POST v1/tokens/super":
                    JObject super = Find("supers", s => s["superName"].Equals(body["superName"]) && s["superSecret"].Equals(body["superSecret"]));
                    return new JObject { ["superID"] = super["superID"], ["token"] = Issue("super", super) };
                case "POST v1/tokens/application":
                    JObject application = Find("applications", a => a["applicationID"].Equals(body["applicationID"]) && a["applicationSiteKey"].Equals(body["applicationSiteKey"]));
                    return new JObject { ["applicationID"] = application["applicationID"], ["token"] = Issue("application", application) };
                case "POST v1/supers/applications/token":
                    Caller(request, "super");
                    application = Find("applications", a => a["applicationID"].Equals(body["applicationID"]));
                    return new JObject { ["applicationID"] = application["applicationID"], ["applicationToken"] = Issue("application", application) };
                case "POST v1/tokens/user":
                    application = Find("applications", a => a["applicationID"].Equals(body["applicationID"]));
                    JObject account = Find("accounts", a => a["accountName"].Equals(body["accountName"]));
                    JObject user = Find(account, "users", u => u["userName"].Equals(body["userName"]) && u["userPassword"].Equals(body["userPassword"]));
                    return UserToken(application, account, user);
                case "POST v1/supers/users/token":
                    Caller(request, "super");
                    account = Find("accounts", a => a["accountID"].Equals(body["accountID"]) && a["accountName"].Equals(body["accountName"]));
                    return UserToken((JObject)data["applications"][0], account, Find(account, "users", u => u["userName"].Equals(body["userName"])));
                case "GET v1/supers/accounts":
                    Caller(request, "super");
                    return new JArray(data["accounts"].Select(a => new JObject { ["accountName"] = a["accountName"], ["accountID"] = a["accountID"] }));
                case "POST v1/user/securityData":
                    securityData[Caller(request, "user")["userID"] + "/" + body["securityDataID"]] = (string)body["securityData"];
                    return body["securityData"];
                case "GET v1/virtualDevices":
                    string accountID = (string)Caller(request, "user")["accountID"];
                    string[] detail = (request.QueryString["detail"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    return new JArray(data["virtualDevices"].Where(d => Visible(d, accountID)).Select(d => Listing(d, detail)));
                case "POST v1/licenseKeys/assignee":
                    Caller(request, "user");
                    return new JArray(body["assigneeList"].Select(a => new JObject { ["assignee"] = a, ["licenses"] = Device((string)a["virtualDeviceID"], null)["licenses"] }));
                case "GET v2stream/networks":
                    string signageAccount = request.QueryString["account"];
                    return new JArray(data["signageNetworks"].Where(n => (string)n["account"] == signageAccount));
                case "POST v1/licenseKeys/owner":
                    Caller(request, "user");
                    return new JArray(body["ownerList"].Select(o => new JObject { ["owner"] = o, ["licenses"] = Find("accounts", a => a["accountID"].Equals(o["accountID"]))["licenses"] }));
            }
            if (path.Length == 4 && route.StartsWith("GET v1/user/securityData/", StringComparison.Ordinal))
            {
                string stored;
                if (!securityData.TryGetValue(Caller(request, "user")["userID"] + "/" + path[3], out stored)) { throw new Failure(404, "no such security data"); }
                return stored;
            }
            if (path.Length == 5 && path[0] == "v1" && path[1] == "virtualDevices")
            {
                JObject owner = Caller(request, "user");
                JObject device = Device(path[2], path[3]);
                if (!Visible(device, (string)owner["accountID"])) { throw new Failure(403, "device not shared with this account"); }
                switch (request.HttpMethod + " " + path[4])
                {
                    case "GET heartbeat":
                        reply["message"] = "last heartbeat " + device["lastHeartbeat"];
                        return null;
                    case "GET currentSettings": return new JObject { ["settings"] = device["currentSettings"] };
                    case "POST tasks": return Task(device, body, (string)body["taskActionID"]);
                }
            }
            if (path.Length == 4 && path[0] == "device" && path[1] == "virtualDevices" && path[3] == "tasks" && request.HttpMethod == "POST")
            {
                Caller(request, "application");
                return Task(Device(path[2], null), body, (string)body["actionID"]);
            }
            throw new Failure(404, "no such path: " + route);
        }

        private JObject Task(JToken device, JToken body, string action)
        {
            var task = (JObject)body.DeepClone();
            task["taskID"] = "task-" + (Tasks.Count + 1);
            task["virtualDeviceID"] = device["virtualDeviceID"];
            task["virtualDevicePairedID"] = device["virtualDevicePairedID"];
            task["taskAction"] = action;
            task["taskStatusCode"] = "pending";
            task["taskResourceData"] = body["resourceData"];
            task["issueDateTime"] = DateTime.UtcNow;
            if (body["expiredStartTimestamp"] != null) { task["expiredStartDateTime"] = DateTimeOffset.FromUnixTimeSeconds((long)body["expiredStartTimestamp"]).UtcDateTime; }
            Tasks.Add(task);
            return task;
        }

        private JObject UserToken(JObject application, JObject account, JObject user)
        {
            var owner = new JObject { ["applicationID"] = application["applicationID"], ["accountID"] = account["accountID"], ["userID"] = user["userID"] };
            var reply = (JObject)owner.DeepClone();
            reply["token"] = Issue("user", owner);
            return reply;
        }

        private string Issue(string kind, JObject owner)
        {
            string token = kind + "-" + Guid.NewGuid().ToString("N");
            tokens[token] = owner;
            return token;
        }

        /// <summary>
        /// The owner of the request's bearer token, which must be of the given kind.
        /// </summary>
        private JObject Caller(HttpListenerRequest request, string kind)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : string.Empty;
            JObject owner;
            if (!token.StartsWith(kind + "-", StringComparison.Ordinal) || !tokens.TryGetValue(token, out owner))
            {
                throw new Failure(401, "invalid " + kind + " token");
            }
            return owner;
        }

        private JObject Find(string list, Func<JToken, bool> match)
        {
            return Find(data, list, match);
        }

        private static JObject Find(JToken parent, string list, Func<JToken, bool> match)
        {
            JObject found = (JObject)parent[list].FirstOrDefault(match);
            if (found == null) { throw new Failure(401, "unknown or wrong credentials"); }
            return found;
        }

        private JObject Device(string virtualDeviceID, string pairedID)
        {
            JToken device = data["virtualDevices"].FirstOrDefault(d => (string)d["virtualDeviceID"] == virtualDeviceID && (pairedID == null || (string)d["virtualDevicePairedID"] == pairedID));
            if (device == null) { throw new Failure(404, "no such virtual device"); }
            return (JObject)device;
        }

        private static bool Visible(JToken device, string accountID)
        {
            return (string)device["ownerAccountID"] == accountID || device["sharedAccountIDs"].Any(a => (string)a == accountID);
        }

        private JObject Listing(JToken device, string[] detail)
        {
            JToken owner = data["accounts"].First(a => a["accountID"].Equals(device["ownerAccountID"]));
            return new JObject
            {
                ["playerID"] = device["playerID"],
                ["virtualDeviceID"] = device["virtualDeviceID"],
                ["virtualDeviceName"] = device["virtualDeviceName"],
                ["virtualDeviceOwnerAccountName"] = owner["accountName"],
                ["virtualDeviceOwnerAccountID"] = owner["accountID"],
                ["virtualDevicePairedID"] = device["virtualDevicePairedID"],
                ["virtualDeviceDetail"] = new JObject(((JObject)device["detail"]).Properties().Where(p => detail.Contains(p.Name))),
                ["virtualDeviceSharedAccountID"] = device["sharedAccountIDs"],
            };
        }
    }
}
