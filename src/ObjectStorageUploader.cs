/*
 * Uploads a local file to object storage over HTTP and returns the file's CDN URL or its plain
 * request URL. The whole file is read into memory and hashed with MD5, and the object is named
 * from the current UTC date and hour plus that hash. The name is appended to the bucket URL from a
 * StorageUploadConfig, which is cached per distinct config string. Headers combine an
 * Authorization value from the caller's callback with any configured request headers and user
 * agent, and a failed upload throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Common.Storage.Upload;
namespace Alsaren.vCloud.Common.Storage
{

    /// <summary>
    /// 影像云上传器
    /// </summary>
    public class ObjectStorageUploader : IUploader
    {
        /// <summary>
        /// Keyed by the raw StorageInfo.Config text, so StorageInfo objects with identical config
        /// strings share the first one's upload config.
        /// </summary>
        private ConcurrentDictionary<string, StorageUploadConfig> _storageConfigRoot = new ConcurrentDictionary<string, StorageUploadConfig>();

        public string UploadFile(StorageInfo storageInfo, string filePath, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, bool isReturnCDNUrl=true, Func<string, string> GetAuthentication = null)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var data = new byte[fileStream.Length];
                fileStream.Read(data, 0, data.Length);
                var md5 = MD5.GetHashString(data);
                var fileName = GetUFileStorageName(md5);
                var cloudStorageConfig = this.GetCloudStorageRoot(storageInfo);
                return DoUploadFile(cloudStorageConfig, fileName, data,progress, isReturnCDNUrl, GetAuthentication);
            }
        }

        private string GetUFileStorageName(string fileMd5)
        {
            // Produces yyyyMMdd_HH_<md5>.dat in UTC, so identical content uploaded within the same
            // UTC hour maps to the same object name.
            return $"{DateTime.UtcNow.ToString("yyyyMMdd")}_{DateTime.UtcNow.ToString("HH")}_{fileMd5}.dat";
        }

        private string DoUploadFile(StorageUploadConfig cloudStorageConfig, string fileName, byte[] fileData, Action<double> progress = null, bool isReturnCDNUrl=true, Func<string, string> GetAuthentication = null)
        {
            var authHeaders = new Dictionary<string, string>();
            // Invoked without a null check, so a callback must be supplied; UploadHelper passes
            // its static GetAuthorization, which receives the object name.
            var authenticationValue = GetAuthentication(fileName);
            authHeaders.Add("Authorization", authenticationValue);

            var requestUrl = cloudStorageConfig.UrlBucket + fileName;
            var media = MediaTypeHeaderValue.Parse("application/octet-stream");
            var heads = cloudStorageConfig.Heads;
            ProductInfoHeaderValue userAgentValue = null;
            if (heads != null)
            {
                foreach (var requestItem in heads.RequestHeads)
                {
                    // Dictionary.Add throws on a repeated key, so configured header keys must be
                    // distinct and must not include Authorization.
                    authHeaders.Add(requestItem.HeadKey, requestItem.HeadValue);
                }

                // 设置User-Agent
                var user = heads.UserAgent;
                if (user != null)
                {
                    var product = user.ProductInfoHeaderValue;
                    userAgentValue = new ProductInfoHeaderValue(product.ProductName, product.Version);
                }
            }
           
            var uploadResult = ObjectStorageSingle.Instance.UploadFile(fileData, media, requestUrl, authHeaders, userAgentValue, (per) =>
            {
                // The uploader's value is divided by 100 before reaching the caller; a null
                // progress callback is skipped.
                progress?.Invoke(per / 100);
            });

            if (!uploadResult)
            {
                throw new Exception("Upload file failed!");
            }

            // 文件的CDNUrl或者ObjKey
            if (isReturnCDNUrl)
            {
                return NodeMapping.DoCDNMapping(requestUrl);
            }
            else
            {
                return requestUrl;
            }
        }

        /// <summary>
        /// 获取存储的配置信息
        /// </summary>
        /// <param name="storageInfo"></param>
        /// <returns></returns>
        private StorageUploadConfig GetCloudStorageRoot(StorageInfo storageInfo)
        {
            var config = storageInfo.Config;
            if (string.IsNullOrEmpty(config))
            {
                throw new ArgumentNullException("cloud storage config is null");
            }
            // The factory runs only when the config string is not yet cached; later calls ignore
            // the StorageUploadConfig of the StorageInfo they pass.
            return _storageConfigRoot.GetOrAdd(config, (key) =>
            {
                return storageInfo.StorageUploadConfig;
            });
        }
    }
}
