/*
 * Defines the parameter objects that S3 upload and remove requests carry, along with the
 * XML-serializable settings of one S3-backed cloud server. The upload parameters build in layers:
 * a file entity, then a content id, then cloud content info. Removal takes a content id and a list
 * of players. AWSS3ServerConfig keeps bucket, region, name and playlog settings. The region is
 * saved only through its system name, and the credential is left out of XML and set via
 * SetBindingAccount. The credential user id is looked up when first read and then cached.
 */
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using ZennoLix.Accounting;
using ZennoLix.Weblib.CloudServer.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;
using SignApp.Web.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Amazon.S3.IO;
using System.Xml;
using ZennoLix.Weblib.Accounting;

namespace ZennoLix.Weblib.CloudServer.AWS
{
    /// <summary>
    /// Shared base for log and content uploads; it carries only the file entity to upload.
    /// </summary>
    internal abstract class S3UploadParams : UploadToCloudServerParams
    {
        public S3UploadParams() : base() { }        
        public SAWebUploadFileEntity UploadContents { get; set; }
    }

    internal class S3UploadLogParams : S3UploadParams
    {
        public S3UploadLogParams() :base() { }
    }

    internal class S3UploadContentParams : S3UploadParams
    {
        public S3UploadContentParams(string contentID) :base() {
            ContentID = contentID;
        }

        public string ContentID { get; private set; }
    }

    internal class S3RemoveParams : RemoveFromCloudServiceParams
    {
        /// <summary>
        /// The players are copied into a new list, and null becomes an empty list, so Players is
        /// never null.
        /// </summary>
        public S3RemoveParams(string contentID, IEnumerable<Guid> players = null) : base() {
            if (players != null)
            {
                Players = new List<Guid>(players);
            }
            else
            {
                Players = new List<Guid>();
            }
            ContentID = contentID;
        }
        public string ContentID { get; private set; }
        public IEnumerable<Guid> Players { get; private set; }
    }

    internal class S3UploadRawContentParams : S3UploadContentParams
    {
        public S3UploadRawContentParams(string contentID,CloudContentInfo content) : base(contentID) {
            ContentInfo = content;
        }

        public CloudContentInfo ContentInfo { get; private set; }
    }

    [Serializable]
    public class AWSS3ServerConfig : ICloudServerProperty,ICloneable
    {
        /// <summary>
        /// Gives a pair of system name and display name for each region the SDK knows, for example
        /// ("us-east-1", its display name).
        /// </summary>
        public static IEnumerable<Tuple<string, string>> AllRegions
        {
            get { return (from r in RegionEndpoint.EnumerableAllRegions select new Tuple<string, string>(r.SystemName, r.DisplayName)); }
        }

        /// <summary>
        /// Declared internal, so XML serialization, which writes only public members, leaves the
        /// bucket name out.
        /// </summary>
        internal string BucketName { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public RegionEndpoint BucketRegion { get; set; }
        /// <summary>
        /// Acts as the saved form of BucketRegion. The setter takes only known system names; null,
        /// empty or unknown values leave BucketRegion unchanged, and any exception is swallowed, so
        /// loading never fails on a region.
        /// </summary>
        public string BucketRegionSystemName
        {
            get { return BucketRegion == null ? null : BucketRegion.SystemName; }
            set {
                try {
                    if (!string.IsNullOrEmpty(value) && RegionEndpoint.EnumerableAllRegions.Any(r => r.SystemName == value))
                    {
                        BucketRegion = RegionEndpoint.GetBySystemName(value);
                    }
                } catch { }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public IAWSCredential Credential { get; private set; }
        
        public string BindingAccount { get; set; }

        public string CredentialFilepath { get; set; }

        public string Name { get; set; }

        public int PlayerCheckFrequency { get; set; }

        public bool EnablePlaylog { get; set; }

        public Guid Uuid { get; set; }

        private string _userid = string.Empty;
        /// <summary>
        /// Tried first from the bound credential, then from one built from CredentialFilepath. Only
        /// a non-empty result is cached, so an empty id is looked up again on the next read.
        /// </summary>
        public string CredentialUserID
        {
            get
            {
                if (string.IsNullOrEmpty(_userid))
                {
                    if (Credential != null)
                    {
                        _userid = AWSCredentialsFactory.GetCredentialUserID(Credential);
                    }

                    if(string.IsNullOrEmpty(_userid))
                    {
                        var c = AWSCredentialsFactory.GenerateCredential(CredentialFilepath);
                        if(c != null)
                        {
                            _userid = AWSCredentialsFactory.GetCredentialUserID(c); 
                        }
                    }
                }

                return _userid;
            }
        }

        public string HostName
        {
            get
            {
                // Gives an empty string when the helper's value is not an absolute URI.
                return Uri.TryCreate(ServerHelper.WebsiteHost(this), UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
            }
        }

        /// <summary>
        /// Each new config gets a fresh Uuid, no region, a player check frequency of 5 and playlog
        /// turned off.
        /// </summary>
        public AWSS3ServerConfig()
        {
            Uuid = Guid.NewGuid();
            BucketRegion = null;
            PlayerCheckFrequency = 5;
            EnablePlaylog = false;
        }

        /// <summary>
        /// Shallow copy: the clone shares Credential and BucketRegion with the original and also
        /// takes over any cached user id.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Binding a new credential does not clear an already cached user id, so CredentialUserID
        /// keeps its earlier value.
        /// </summary>
        public void SetBindingAccount(string account, IAWSCredential credential)
        {
            BindingAccount = account;
            Credential = credential;
        }
    }
}
