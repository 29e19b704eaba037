/*
 * Exercises the S3 and DynamoDB parts of the library against the moto server that Moto starts:
 * bucket config serialization and host names, credential files, playlog upload paths and folders,
 * ranged playlog downloads into a zip, and player-content records. NewBucket and CredentialFile
 * give each test its own randomly named bucket or temp CSV, so tests do not collide through names.
 * The shared DynamoDB table is created on demand, and creating it again is tolerated.
 * PlaylogTimeZoneTests changes the process time zone, so it sits in a collection that runs without
 * parallel neighbours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;
using ZennoLix.Weblib.Accounting;
using ZennoLix.Weblib.CloudServer.AWS;

namespace ZennoLix.Weblib.Tests
{
    public class AwsTests
    {
        /// <summary>
        /// Fixed key pair passed to every SDK client in these tests; internal so
        /// PlaylogTimeZoneTests can reuse it with NewBucket.
        /// </summary>
        internal const string Key = "test-key";
        internal const string Secret = "test-secret";

        /// <summary>
        /// Collects progress messages synchronously, unlike Progress&lt;T&gt;, which posts them to
        /// a captured context or the thread pool, so asserts made right after Result see every
        /// line; the lock guards Lines against reports from several threads.
        /// </summary>
        private class Reports : IProgress<string>
        {
            public readonly List<string> Lines = new List<string>();
            public void Report(string value) { lock (Lines) { Lines.Add(value); } }
        }

        /// <summary>
        /// Reading Moto.Endpoint runs Moto's static constructor, which starts the server and sets
        /// AWS_ENDPOINT_URL before any test builds a client.
        /// </summary>
        public AwsTests()
        {
            Assert.NotNull(Moto.Endpoint);
        }

        /// <summary>
        /// Creates an eu-west-1 bucket and writes each key with the body "log of " plus the key;
        /// Wait blocks so the objects exist before the caller lists them, and failures surface as
        /// AggregateException.
        /// </summary>
        internal static string NewBucket(params string[] keys)
        {
            // The N format gives 32 hex digits without hyphens; keeping 12 gives a short,
            // lowercase, unique name that S3 accepts.
            string bucket = "logs-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (var s3 = new AmazonS3Client(Key, Secret, RegionEndpoint.EUWest1))
            {
                s3.PutBucketAsync(new PutBucketRequest { BucketName = bucket, BucketRegion = S3Region.FindValue("eu-west-1") }).Wait();
                foreach (string key in keys)
                {
                    s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = "log of " + key }).Wait();
                }
            }
            return bucket;
        }

        /// <summary>
        /// Writes a header line and then one "key,secret" line to a unique temp file, the layout
        /// that AWSCredentialsFactory.GenerateCredential reads in these tests.
        /// </summary>
        private static string CredentialFile(string accessKey, string secret)
        {
            string path = Path.Combine(Path.GetTempPath(), "keys-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllLines(path, new[] { "Access key ID,Secret access key", accessKey + "," + secret });
            return path;
        }

        [Fact]
        public void ServerConfigRegionsRoundTripUserAndClone()
        {
            // AllRegions holds tuples whose Item1 is the region system name.
            Assert.Contains(AWSS3ServerConfig.AllRegions, r => r.Item1 == "eu-west-1");

            var config = new AWSS3ServerConfig { Name = "logs", BucketRegion = RegionEndpoint.EUWest1, BucketName = "shop-logs" };
            // XML round trip: both BucketRegion and Uuid must survive serialization.
            var serializer = new XmlSerializer(typeof(AWSS3ServerConfig));
            var xml = new StringWriter();
            serializer.Serialize(xml, config);
            var read = (AWSS3ServerConfig)serializer.Deserialize(new StringReader(xml.ToString()));
            Assert.Equal(RegionEndpoint.EUWest1, read.BucketRegion);
            Assert.Equal(config.Uuid, read.Uuid);
            // An unknown system name leaves the previous region in place instead of clearing it.
            read.BucketRegionSystemName = "nowhere-9";
            Assert.Equal(RegionEndpoint.EUWest1, read.BucketRegion);

            // HostName depends on the region: eu-west-1 takes the dash form "s3-website-" plus
            // region, eu-central-1 the dot form "s3-website." plus region.
            Assert.Equal("shop-logs.s3-website-eu-west-1.amazonaws.com", config.HostName);
            config.BucketRegion = RegionEndpoint.EUCentral1;
            Assert.Equal("shop-logs.s3-website.eu-central-1.amazonaws.com", config.HostName);

            // NewUser returns user ID, access key and secret; once CredentialFilepath points at
            // that key, CredentialUserID resolves to the IAM user that owns it.
            string[] fromFile = Moto.NewUser("file-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            config.CredentialFilepath = CredentialFile(fromFile[1], fromFile[2]);
            Assert.Equal(fromFile[0], config.CredentialUserID);

            string[] bound = Moto.NewUser("bound-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Clone gives a new object with the same Uuid; binding credentials to the clone must
            // leave the source without any.
            var other = (AWSS3ServerConfig)read.Clone();
            Assert.NotSame(read, other);
            Assert.Equal(read.Uuid, other.Uuid);
            other.SetBindingAccount("shop", AWSCredentialsFactory.GenerateCredential(CredentialFile(bound[1], bound[2])));
            Assert.Equal("shop", other.BindingAccount);
            Assert.Equal(bound[0], other.CredentialUserID);
            Assert.Null(read.Credential);
        }

        [Fact]
        public void UnreadableCredentialsGiveNoUser()
        {
            // A missing file, a null path and a header-only CSV all give null credentials, and the
            // config then reports an empty user ID rather than throwing.
            Assert.Null(AWSCredentialsFactory.GenerateCredential(Path.Combine(Path.GetTempPath(), "missing.csv")));
            Assert.Null(AWSCredentialsFactory.GenerateCredential(null));
            string headerOnly = Path.GetTempFileName();
            File.WriteAllText(headerOnly, "Access key ID,Secret access key\n");
            Assert.Null(AWSCredentialsFactory.GenerateCredential(headerOnly));
            Assert.Equal(string.Empty, new AWSS3ServerConfig { CredentialFilepath = headerOnly }.CredentialUserID);
        }

        [Fact]
        public void PlaylogServerUploadPathAndLogFolder()
        {
            string bucket = NewBucket();
            var server = new PlaylogServer(Key, Secret, RegionEndpoint.EUWest1, "user-1", bucket);
            Guid player = Guid.NewGuid();
            // The upload path is the endpoint, the bucket, then home/playlogs/ with user and
            // player, ending in a slash.
            Assert.Equal(Moto.Endpoint + "/" + bucket + "/home/playlogs/user-1/" + player + "/", server.GetPlaylogUploadPath(player));

            server.CreateLogFolder(player).Wait();
            using (var s3 = new AmazonS3Client(Key, Secret, RegionEndpoint.EUWest1))
            {
                // The single expected key shows CreateLogFolder wrote exactly one object, whose
                // key is the folder prefix itself.
                Assert.Equal(new[] { "home/playlogs/user-1/" + player + "/" }, AWSS3Server._list_s3_object(s3, bucket, "home/playlogs/").Select(o => o.Key));
            }
        }

        [Fact]
        public void DownloadC2PlaylogZipsTheLogsInRange()
        {
            const string root = "home/OEMLog/C2/user-1/";
            // Two playlogs in range under different player folders, one playlog outside the range
            // and one non-playlog file; only the first two belong in the zip.
            string bucket = NewBucket(root + "p1/playlog_2026-12-01.log", root + "p2/playlog_2026-12-05.log", root + "p1/playlog_2026-11-01.log", root + "p1/notes.txt");
            var server = new PlaylogServer(Key, Secret, RegionEndpoint.EUWest1, "user-1", bucket);
            var reports = new Reports();

            FileInfo zip = server.DownloadC2Playlog(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), reports, CancellationToken.None).Result;

            using (ZipArchive archive = ZipFile.OpenRead(zip.FullName))
            {
                // Entry names keep the path below the user root; backslashes are normalised in
                // case the zip was built with Windows separators.
                Assert.Equal(new[] { "p1/playlog_2026-12-01.log", "p2/playlog_2026-12-05.log" }, archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n));
            }
            // Progress opens with the listing message and reports downloads as done/total, here
            // 2/2.
            Assert.Equal("list files...", reports.Lines.First());
            Assert.Contains("download files... 2/2", reports.Lines);

            var none = new Reports();
            // A range with no matching logs gives null instead of an empty zip, and the last
            // message says why.
            Assert.Null(server.DownloadC2Playlog(new DateTime(2020, 1, 1), new DateTime(2020, 1, 2), none, CancellationToken.None).Result);
            Assert.Equal("no files to be downloaded", none.Lines.Last());
        }

        [Fact]
        public void DownloadC2PlaylogReportsAFailedDownload()
        {
            const string root = "home/OEMLog/C2/user-1/";
            // The second file would have to be written inside the first, which a file system refuses.
            string bucket = NewBucket(root + "playlog_2026-12-01.log", root + "playlog_2026-12-01.log/playlog_2026-12-02.log");
            var reports = new Reports();
            var server = new PlaylogServer(Key, Secret, RegionEndpoint.EUWest1, "user-1", bucket);
            // The failed write is reported through progress as the last line, and the result is
            // null rather than an exception.
            Assert.Null(server.DownloadC2Playlog(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), reports, CancellationToken.None).Result);
            Assert.Equal("download files failed", reports.Lines.Last());
        }

        [Fact]
        public void DataBaseServiceAddsFindsAndUpdatesPlayerContent()
        {
            using (var dynamo = new AmazonDynamoDBClient(Key, Secret, RegionEndpoint.EUWest1))
            {
                // The table may already exist on the same server from another run of this test;
                // the ResourceInUseException that Wait wraps is swallowed so setup can be
                // repeated.
                try
                {
                    dynamo.CreateTableAsync(new CreateTableRequest
                    {
                        TableName = "playlogContentTable",
                        KeySchema = new List<KeySchemaElement> { new KeySchemaElement("playerId", KeyType.HASH), new KeySchemaElement("contentId", KeyType.RANGE) },
                        AttributeDefinitions = new List<AttributeDefinition>
                        {
                            new AttributeDefinition("playerId", ScalarAttributeType.S),
                            new AttributeDefinition("contentId", ScalarAttributeType.S),
                            new AttributeDefinition("contentUrl", ScalarAttributeType.S),
                        },
                        GlobalSecondaryIndexes = new List<GlobalSecondaryIndex>
                        {
                            new GlobalSecondaryIndex
                            {
                                // Secondary index keyed on player and content URL, matching the
                                // lookup that GetPlaylogContent performs in this test.
                                IndexName = "playerId-contentUrl-index",
                                KeySchema = new List<KeySchemaElement> { new KeySchemaElement("playerId", KeyType.HASH), new KeySchemaElement("contentUrl", KeyType.RANGE) },
                                Projection = new Projection { ProjectionType = ProjectionType.ALL },
                                ProvisionedThroughput = new ProvisionedThroughput(5, 5),
                            },
                        },
                        ProvisionedThroughput = new ProvisionedThroughput(5, 5),
                    }).Wait();
                }
                catch (AggregateException ex) when (ex.InnerException is ResourceInUseException)
                {
                }
            }

            Guid player = Guid.NewGuid();
            var first = new PlayerContent { playerId = player, contentId = Guid.NewGuid(), contentUrl = "http://cdn.example/a.mp4", createDateTime = 1, lastAccessDateTime = 1, userId = "user-1" };
            var second = new PlayerContent { playerId = player, contentId = Guid.NewGuid(), contentUrl = "http://cdn.example/b.mp4", createDateTime = 2, lastAccessDateTime = 2, userId = "user-1" };
            using (var service = new DataBaseService(Key, Secret, RegionEndpoint.EUWest1, "user-1"))
            {
                service.AddPlayerContent(new[] { first, second }).Wait();

                // Lookup by player and URL returns the matching record; an unknown URL gives null.
                PlayerContent found = service.GetPlaylogContent(player, new Uri("http://cdn.example/b.mp4")).Result;
                Assert.Equal(second.contentId, found.contentId);
                Assert.Equal("user-1", found.userId);
                Assert.Null(service.GetPlaylogContent(player, new Uri("http://cdn.example/none.mp4")).Result);

                // Only the last-access time may change: createDateTime must stay 1, so the update
                // must not overwrite the whole item.
                first.lastAccessDateTime = 99;
                service.UpdatePlayerContentLastAccessDateTime(new[] { first }).Wait();
                found = service.GetPlaylogContent(player, new Uri("http://cdn.example/a.mp4")).Result;
                Assert.Equal(99, found.lastAccessDateTime);
                Assert.Equal(1, found.createDateTime);
            }
        }
    }

    /// <summary>
    /// Tests in this collection run with no other collection in parallel, since the TZ change
    /// affects every thread in the process.
    /// </summary>
    [CollectionDefinition("Local time zone", DisableParallelization = true)]
    public class LocalTimeZone { }

    /// <summary>
    /// Runs alone, since it moves the whole process to another local time zone.
    /// </summary>
    [Collection("Local time zone")]
    public class PlaylogTimeZoneTests
    {
        [Fact]
        public void DownloadC2PlaylogKeepsTheLogsOfTheBoundDaysEastOfUtc()
        {
            // Reading Moto.Endpoint starts the server, as the AwsTests constructor does for its
            // own class.
            Assert.NotNull(Moto.Endpoint);
            const string root = "home/OEMLog/C2/user-1/";
            // Logs on the first and last day of the range, the days most at risk when dates move
            // between local time and UTC.
            string bucket = AwsTests.NewBucket(root + "playlog_2026-11-30.log", root + "playlog_2026-12-06.log");
            var server = new PlaylogServer(AwsTests.Key, AwsTests.Secret, RegionEndpoint.EUWest1, "user-1", bucket);
            // The previous TZ is saved for the finally block; ClearCachedData makes
            // TimeZoneInfo.Local read the new zone.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Tokyo is nine hours east of UTC, so local midnight of the start day falls on the
                // previous day in UTC; both boundary logs must still be in the zip.
                FileInfo zip = server.DownloadC2Playlog(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), new Progress<string>(), CancellationToken.None).Result;
                using (ZipArchive archive = ZipFile.OpenRead(zip.FullName))
                {
                    Assert.Equal(new[] { "playlog_2026-11-30.log", "playlog_2026-12-06.log" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                }
            }
            finally
            {
                // Restoring TZ and clearing the cache again puts later tests back on the original
                // zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
