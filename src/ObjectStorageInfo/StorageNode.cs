/*
 * Plain settable types describing upload configuration. Storage nodes carry a name, bucket, proxy
 * suffix and key pair, and the request headers are a user agent plus a list of key/value items.
 * None of these types holds any logic.
 */
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class StorageNode
    {
        #region Public Properties

        public string Name { get; set; }

        public string Bucket { get; set; }

        public string ProxySuffix { get; set; }

        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }

        #endregion
    }
    /// <summary>
    /// Shares its name with System.Net.Http.Headers.ProductHeaderValue, so code importing both
    /// namespaces must qualify which one it means.
    /// </summary>
    public class ProductHeaderValue
    {
        #region Public Properties

        public string ProductName { get; set; }

        public string Version { get; set; }

        #endregion
    }

    public class UserAgent
    {
        #region Public Properties

        /// <summary>
        /// Despite its name, this property has this file's ProductHeaderValue type, not
        /// System.Net.Http's ProductInfoHeaderValue.
        /// </summary>
        public ProductHeaderValue ProductInfoHeaderValue { get; set; }

        #endregion
    }

    public class RequestHeadsItem
    {
        #region Public Properties

        public string HeadKey { get; set; }

        public string HeadValue { get; set; }

        #endregion
    }

    public class Heads
    {
        #region Public Properties

        public UserAgent UserAgent { get; set; }

        /// <summary>
        /// Each item pairs a header name with its value.
        /// </summary>
        public List<RequestHeadsItem> RequestHeads { get; set; }

        #endregion
    }

    public class StorageUploadConfig
    {
        #region Public Properties

        public string UrlBucket { get; set; }

        public Heads Heads { get; set; }

        /// <summary>
        /// Holds several StorageNode entries, each with its own bucket and keys.
        /// </summary>
        public List<StorageNode> StorageNodes { get; set; }

        #endregion
    }
}
