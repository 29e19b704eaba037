/*
 * Stores and reads per-player content records in a DynamoDB table keyed by player id and content
 * id. DataBaseService keeps credentials and a region, builds one DynamoDB client on first use
 * through Client, and releases it in Dispose, so Dispose belongs after any pending task from this
 * class has finished. GetPlaylogContent finds a record by player id and content URL through a
 * secondary index. UpdatePlayerContentLastAccessDateTime rewrites only the last access time of
 * each given record, while AddPlayerContent puts whole records in one batch.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using ZennoLix.Weblib.CloudServer.Generic;
using SignApp.Web.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ZennoLix.Weblib.CloudServer.AWS
{
    /// <summary>
    /// Each instance maps to one row; the hash key playerId together with the range key contentId
    /// identifies that row.
    /// </summary>
    [DynamoDBTable("playlogContentTable")]
    public class PlayerContent
    {
        [DynamoDBHashKey]
        public Guid playerId { get; set; }

        [DynamoDBRangeKey]
        public Guid contentId { get; set; }

        [DynamoDBProperty()]
        public string contentUrl { get; set; }

        /// <summary>
        /// Both time fields are longs, so they are written as DynamoDB number attributes.
        /// </summary>
        [DynamoDBProperty()]
        public long createDateTime { get; set; }

        [DynamoDBProperty()]
        public long lastAccessDateTime { get; set; }

        [DynamoDBProperty()]
        public string userId { get; set; }
    }

    class DataBaseService : IDisposable
    {
        /// <summary>
        /// Resolved once in the constructor from the access and secret key, then reused whenever
        /// the client is built.
        /// </summary>
        private readonly ImmutableCredentials _credentials;
        private readonly Amazon.RegionEndpoint _region;
        private AmazonDynamoDBClient _client = null;
        private static readonly string CONTENT_TABLE_NAME = "playlogContentTable";
        /// <summary>
        /// The table's own key is playerId plus contentId, so a lookup by playerId and contentUrl
        /// has to go through this index.
        /// </summary>
        private static readonly string SECONDARY_INDEX_NAME = "playerId-contentUrl-index";
        
        public DataBaseService(string accessKey, string secretKey, Amazon.RegionEndpoint region, string userId)
        {
            _credentials = new BasicAWSCredentials(accessKey, secretKey).GetCredentials();
            _region = region;
        }

        /// <summary>
        /// If construction throws, the error is printed and thrown on to the caller.
        /// </summary>
        private AmazonDynamoDBClient Client
        {
            get
            {
                // Built on first access and kept until Dispose, so every later call shares the
                // same client.
                if (_client == null)
                {
                    try
                    {
                        _client = new AmazonDynamoDBClient(_credentials.AccessKey, _credentials.SecretKey, _region);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("     FAILED to create a DynamoDB client; " + ex.Message);
                        throw;
                    }
                } 
                return _client;
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // 偵測多餘的呼叫

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the client is released, and only on the Dispose() path; if Client was never
                // read there is nothing to free.
                if (disposing)
                {
                    if (_client != null)
                    {
                        _client.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public async Task<PlayerContent> GetPlaylogContent(Guid playerId, Uri contentUrl)
        {
            // The synchronous Query runs inside a thread-pool task, so callers can await it
            // without blocking.
            return await Task.Factory.StartNew(()=>{
                var request = new QueryRequest
                {
                    TableName = CONTENT_TABLE_NAME,
                    IndexName = SECONDARY_INDEX_NAME,
                    Select = Select.ALL_ATTRIBUTES,
                    ScanIndexForward = true,
                    KeyConditionExpression = "playerId = :v_playerId and contentUrl = :v_contentUrl",
                    ExpressionAttributeValues = new Dictionary <string, AttributeValue> {
                        {":v_playerId",new AttributeValue { S = playerId.ToString()} },
                        {":v_contentUrl",new AttributeValue { S = contentUrl.ToString()}}
                    }
                };

                var response = Client.Query(request);
                // Any status other than 200 becomes an exception, which faults the returned task.
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("DB Query fail. HttpStatusCode " + response.HttpStatusCode.ToString());
                }

                // Only the first returned item is used; with no match the task's result is null.
                var result = response.Items.FirstOrDefault();
                if (result != null)
                {
                    // The context is used only to map the raw attribute map onto PlayerContent
                    // through its attributes.
                    using (var context = new DynamoDBContext(Client))
                    {
                        var doc = Document.FromAttributeMap(result);
                        var item = context.FromDocument <PlayerContent>(doc);
                        return item;
                    }
                };

                return null;
            });
        }

        /// <summary>
        /// Starts one UpdateItem per record at once; the returned task ends when all of them have
        /// finished and faults if any one fails, and empty input gives a task that is already
        /// complete.
        /// </summary>
        public Task UpdatePlayerContentLastAccessDateTime(IEnumerable<PlayerContent> contents)
        {
            var tasks = new List<Task>();
            foreach (var content in contents)
            {
                var keys = new Dictionary<string, AttributeValue>() {
                    {"playerId", new AttributeValue{ S = content.playerId.ToString()} },
                    {"contentId", new AttributeValue{ S = content.contentId.ToString() } }
                };

                var updates = new Dictionary<string, AttributeValueUpdate>();
                // PUT replaces just this attribute and leaves the others as they are; if no row
                // has these keys, DynamoDB creates one holding the keys and this value.
                updates["lastAccessDateTime"] = new AttributeValueUpdate()
                {
                    Action = AttributeAction.PUT,
                    Value = new AttributeValue { N = content.lastAccessDateTime.ToString() }
                };

                var request = new UpdateItemRequest
                {
                    TableName = CONTENT_TABLE_NAME,
                    Key = keys,
                    AttributeUpdates = updates
                };

                tasks.Add(Client.UpdateItemAsync(request));
            }

            return Task.WhenAll(tasks.ToArray());
        }

        /// <summary>
        /// Writes each record as a full put, so an existing row with the same playerId and
        /// contentId is replaced rather than merged.
        /// </summary>
        public Task AddPlayerContent(IEnumerable<PlayerContent> contents)
        {
            using (var context = new DynamoDBContext(Client))
            {
                var batchWrite = context.CreateBatchWrite<PlayerContent>();
                batchWrite.AddPutItems(contents);
                return batchWrite.ExecuteAsync();
            }
        }
    }
}
