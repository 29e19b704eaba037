using System;
using System.IO;
using System.Linq;
using Amazon;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using ZennoLix.Accounting;

namespace ZennoLix.Accounting
{
    /// <summary>
    /// An AWS access key pair.
    /// </summary>
    public interface IAWSCredential
    {
        string AccessKey { get; }
        string SecretKey { get; }
    }
}

namespace ZennoLix.Weblib.Accounting
{
    public static class AWSCredentialsFactory
    {
        private class AWSCredential : IAWSCredential
        {
            public string AccessKey { get; set; }
            public string SecretKey { get; set; }
        }

        /// <summary>
        /// Reads the access-key CSV file that AWS hands out: a header line, then the key pair. Null
        /// when the file can't be read so.
        /// </summary>
        public static IAWSCredential GenerateCredential(string path)
        {
            try
            {
                string[] pair = File.ReadAllLines(path).Skip(1).First(l => l.Trim().Length > 0).Split(',');
                var credential = new AWSCredential { AccessKey = pair[0].Trim(), SecretKey = pair[1].Trim() };
                return credential.AccessKey.Length > 0 && credential.SecretKey.Length > 0 ? credential : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The ID of the user whose key pair this is, as AWS STS tells it; "" when that can't be had.
        /// </summary>
        public static string GetCredentialUserID(IAWSCredential credential)
        {
            try
            {
                using (var client = new AmazonSecurityTokenServiceClient(credential.AccessKey, credential.SecretKey, RegionEndpoint.USEast1))
                {
                    return client.GetCallerIdentityAsync(new GetCallerIdentityRequest()).GetAwaiter().GetResult().UserId ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
