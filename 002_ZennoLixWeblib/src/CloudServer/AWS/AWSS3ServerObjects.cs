/*
 * Lists every S3 object under a key prefix by paging through ListObjectsV2, one blocking call per
 * page.
 */
using System.Collections.Generic;
using Amazon.S3;
using Amazon.S3.Model;

namespace ZennoLix.Weblib.CloudServer.AWS
{
    internal static class AWSS3Server
    {
        /// <summary>
        /// Every object under the prefix, following the listing's continuation.
        /// </summary>
        internal static List<S3Object> _list_s3_object(IAmazonS3 client, string bucketName, string prefix)
        {
            var objects = new List<S3Object>();
            var request = new ListObjectsV2Request() { BucketName = bucketName, Prefix = prefix };
            ListObjectsV2Response response;
            do
            {
                // Any S3 error propagates out of this method, so pages already collected are not
                // returned.
                response = client.ListObjectsV2Async(request).GetAwaiter().GetResult();
                if (response.S3Objects != null) { objects.AddRange(response.S3Objects); }
                // Each reply holds only part of the listing. Copying NextContinuationToken into
                // the same request makes the next call start after the last key returned. The loop
                // ends once IsTruncated is false or null.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);
            return objects;
        }
    }
}
