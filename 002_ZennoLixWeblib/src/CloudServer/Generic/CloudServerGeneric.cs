using System;
using Amazon;
using ZennoLix.Weblib.CloudServer.AWS;

namespace ZennoLix.Weblib.CloudServer.Generic
{
    /// <summary>
    /// What an upload to a cloud server is told; each server's kind adds its own.
    /// </summary>
    internal abstract class UploadToCloudServerParams
    {
    }

    /// <summary>
    /// What a removal from a cloud server is told; each server's kind adds its own.
    /// </summary>
    internal abstract class RemoveFromCloudServiceParams
    {
    }

    /// <summary>
    /// A content item kept on a cloud server.
    /// </summary>
    public class CloudContentInfo
    {
    }

    /// <summary>
    /// The settings of one cloud server.
    /// </summary>
    public interface ICloudServerProperty
    {
    }

    internal static class ServerHelper
    {
        /// <summary>
        /// The S3 regions whose website endpoints are written with a dash before the region.
        /// </summary>
        private static readonly string[] DashWebsiteRegions = { "us-east-1", "us-west-1", "us-west-2", "eu-west-1", "ap-southeast-1", "ap-southeast-2", "ap-northeast-1", "sa-east-1", "us-gov-west-1" };

        /// <summary>
        /// The address of the bucket's static website in its region, "" without a bucket or region.
        /// </summary>
        internal static string WebsiteHost(AWSS3ServerConfig config)
        {
            if (config == null || string.IsNullOrEmpty(config.BucketName) || config.BucketRegion == null)
            {
                return string.Empty;
            }
            string region = config.BucketRegion.SystemName;
            return string.Format("http://{0}.s3-website{1}{2}.amazonaws.com", config.BucketName, Array.IndexOf(DashWebsiteRegions, region) >= 0 ? "-" : ".", region);
        }

        /// <summary>
        /// The region's S3 API address, or the endpoint that AWS_ENDPOINT_URL names for every service.
        /// </summary>
        internal static string ApiEndpoint(RegionEndpoint region)
        {
            string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
            return string.IsNullOrEmpty(endpoint) ? "https://s3." + region.SystemName + ".amazonaws.com" : endpoint.TrimEnd('/');
        }
    }
}
