using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;

namespace ZennoLix.Weblib.Tests
{
    /// <summary>
    /// One moto server for the whole test run, on a free port of 127.0.0.1, standing in for S3,
    /// DynamoDB, STS and IAM; the SDK clients reach it through AWS_ENDPOINT_URL.
    /// </summary>
    internal static class Moto
    {
        public static readonly string Endpoint;

        static Moto()
        {
            int port = Care.FreePort();
            Endpoint = "http://127.0.0.1:" + port;
            // A watcher stops moto once this test process has gone.
            string watch = "moto_server -H 127.0.0.1 -p " + port + " >/dev/null 2>&1 & m=$!; while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $m";
            Process.Start(new ProcessStartInfo("sh", "-c '" + watch + "'") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Endpoint);
            using (var client = new HttpClient())
            {
                for (int i = 0; ; i++)
                {
                    try { client.GetAsync(Endpoint + "/moto-api/").Wait(); break; }
                    catch (Exception) when (i < 100) { Thread.Sleep(200); }
                }
            }
        }

        /// <summary>
        /// Creates an IAM user with an access key in moto: its user ID, access key and secret.
        /// </summary>
        public static string[] NewUser(string name)
        {
            XElement user = Iam("Action=CreateUser&UserName=" + name);
            XElement key = Iam("Action=CreateAccessKey&UserName=" + name);
            return new[] { Value(user, "UserId"), Value(key, "AccessKeyId"), Value(key, "SecretAccessKey") };
        }

        private static XElement Iam(string query)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint + "/"))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "AWS4-HMAC-SHA256 Credential=AKIDTEST/20260101/us-east-1/iam/aws4_request, SignedHeaders=host, Signature=0");
                request.Content = new StringContent(query + "&Version=2010-05-08", System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                return XElement.Parse(client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
            }
        }

        private static string Value(XElement reply, string name)
        {
            foreach (XElement e in reply.Descendants()) { if (e.Name.LocalName == name) { return e.Value; } }
            return null;
        }
    }
}
