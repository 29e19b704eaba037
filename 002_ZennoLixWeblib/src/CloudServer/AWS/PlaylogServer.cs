/*
 * Works with one user's playlog area in an S3 bucket. It builds a player's upload path, creates a
 * player's log folder, and packs C2 log files from a date range into one zip. Each operation opens
 * its own S3 client from credentials fixed at construction and runs in a thread-pool task. The
 * download lists keys under the user's C2 root and keeps those whose file name date falls in the
 * range. It fetches them concurrently into a new temp folder that mirrors their remote sub-paths,
 * waits for all of them, then zips the folder. It reports each stage through progress and returns
 * null on no files, cancellation or error.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Util;
using ZennoLix.Weblib.CloudServer.Generic;
using SignApp.Web.Logger;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoLix.Weblib.CloudServer.AWS
{
    class PlaylogServer
    {
        private readonly ImmutableCredentials _credentials;
        private readonly RegionEndpoint _region;
        private readonly string _userId;
        private readonly string _bucketName;

        public PlaylogServer(string accessKey, string secretKey, RegionEndpoint region,  string userId, string bucketName)
        {
            _credentials = new BasicAWSCredentials(accessKey, secretKey).GetCredentials();
            _region = region;
            _userId = userId;
            _bucketName = bucketName;

            // Not awaited: the constructor returns before the bucket check ends, and nothing here
            // reads its outcome.
            Task.Factory.StartNew(_check_bucket_is_exist);
        }

        private void _check_bucket_is_exist()
        {
            using (var client = new AmazonS3Client(_credentials.AccessKey, _credentials.SecretKey, _region))
            {
                if (!AmazonS3Util.DoesS3BucketExistV2(client, _bucketName))
                {
                    throw new Exception(string.Format("PlaylogServer bucket: {0} is not exist.", _bucketName));
                }
            }
        }

        public string GetPlaylogUploadPath(Guid playerId)
        {
            // For user u and player p this gives "{endpoint}/{bucket}/home/playlogs/u/p/", ending
            // in a slash, unlike the key used by CreateLogFolder.
            return string.Format("{0}/{1}/home/playlogs/{2}/{3}/", ServerHelper.ApiEndpoint(_region),_bucketName, _userId, playerId.ToString());
        }

        public Task CreateLogFolder(Guid playerId)
        {
            return Task.Factory.StartNew(() =>
            {
                using (var client = new AmazonS3Client(_credentials.AccessKey, _credentials.SecretKey, _region))
                {
                    var directory = new S3DirectoryInfo(client, _bucketName, string.Format("home/playlogs/{0}/{1}", _userId, playerId.ToString()));
                    // Checking first means a folder that already exists is left alone, so repeated
                    // calls are harmless.
                    if (!directory.Exists) //if using '/' at the end of key will will always as non-existed.
                    {
                        directory.Create();
                    }
                }
            });
        }

        public Task<FileInfo> DownloadC2Playlog(DateTime startDate, DateTime endDate, IProgress<string> progress, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                using (var client = new AmazonS3Client(_credentials.AccessKey, _credentials.SecretKey, _region))
                {
                    // Root prefix of this user's C2 logs; its length is used later to cut the
                    // relative path out of each key.
                    var remoteRootDir = string.Format("home/OEMLog/C2/{0}", _userId);
                    
                    progress.Report("list files...");
                    var s3objects = AWSS3Server._list_s3_object(client, _bucketName, remoteRootDir); 
                    // Log file names are expected to hold a yyyy-MM-dd style date at characters 8
                    // to 17 of the last path segment; a shorter name or an unparsable date just
                    // drops the file.
                    var objectKeys = s3objects.Where(obj =>
                                     {
                                         var key = obj.Key;
                                         var t_str = key.Substring(key.LastIndexOf('/') + 1);
                                         if (t_str.Length < 18) { return false; }
                                         // For a name whose characters 8 to 17 are a date such as
                                         // 2020-01-05, this gives "2020-01-05 00:00:00Z", kept as
                                         // midnight of that day, so the file's date itself is
                                         // compared with the range bounds.
                                         var time_str = string.Format("{0} 00:00:00Z", t_str.Substring(8, 10));
                                         DateTime time;
                                         if (!DateTime.TryParse(time_str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out time)) { return false; }
                                         return time >= startDate && time <= endDate;
                                     })
                                     .Select(obj => obj.Key);

                    // A cancel noticed here returns null before any download starts or any folder
                    // is made.
                    if (cancellationToken.IsCancellationRequested) { return null; }
                    
                    var tasks = new List<Task>();
                    // The tick count gives each call its own folder under the temp path's
                    // c2playlogs directory.
                    var downloadLocalRootDir = Path.Combine(Path.GetTempPath(), "c2playlogs", DateTime.Now.Ticks.ToString());
                    var fileCount = 0;

                    progress.Report(string.Format("download files... {0}/{1}",fileCount, objectKeys.Count()));
                    foreach (var objKey in objectKeys)
                    {
                        // Cancellation stops scheduling further downloads; ones already started
                        // keep running but get the token for their file writes.
                        if (cancellationToken.IsCancellationRequested) { break; }

                        // Key "home/OEMLog/C2/u/a/b.log" with user u gives ["a", "b.log"], so the
                        // file is written to a/b.log under the local root.
                        var tokens = objKey.Substring(remoteRootDir.Length + 1).Split(new char[] { '/' });
                        tasks.Add(client.GetObjectAsync(new GetObjectRequest() { BucketName = _bucketName, Key = objKey })
                            .ContinueWith((Task<GetObjectResponse> prevTask) =>
                            {
                                // Rethrowing faults this continuation, so Task.WaitAll raises and
                                // the catch below handles it.
                                if (prevTask.IsFaulted) { throw prevTask.Exception; }

                                // Continuations can run at the same time, so the counter is raised
                                // atomically.
                                Interlocked.Increment(ref fileCount);
                                progress.Report(string.Format("download files... {0}/{1}", fileCount, objectKeys.Count()));

                                var response = prevTask.Result;
                                var localFilepath = Path.Combine(new List<string>() { downloadLocalRootDir }.Concat(tokens).ToArray());
                                // append is false, so an existing file is overwritten; Unwrap lets
                                // the tracked task finish only when this write has ended.
                                return response.WriteResponseStreamToFileAsync(localFilepath, false, cancellationToken);
                            }).Unwrap());
                    }

                    try
                    {
                        // No key matched the range, or a cancel came before the first download was
                        // scheduled.
                        if (tasks.Count == 0)
                        {
                            progress.Report("no files to be downloaded");
                            return null;
                        }

                        // Blocks until every download and write has ended; any failure surfaces
                        // here as an AggregateException.
                        Task.WaitAll(tasks.ToArray());

                        if (cancellationToken.IsCancellationRequested)
                        {
                            progress.Report("download files canceled");
                            return null;
                        }

                        var zipFilepath = string.Format("{0}.zip", downloadLocalRootDir);
                        // The zip is placed beside the download folder under the same name plus
                        // ".zip"; the folder itself stays in place.
                        ZipFile.CreateFromDirectory(downloadLocalRootDir, zipFilepath);

                        return new FileInfo(zipFilepath);
                    }
                    catch (Exception ex)
                    {
                        // Any error is logged and reported through progress, and the task's result
                        // is null instead of a fault.
                        SignStaticLogger.LogError("download playlog exception: " + ex.ToString());
                        progress.Report("download files failed");
                        return null;
                    }
                }
            });
        }
    }
}
