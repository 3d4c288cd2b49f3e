/*
 * Chooses an uploader by StorageInfo.StorageType, then logs and returns the resulting file token.
 * For UCloudStorage, the uploader's URL is prefixed with the numeric type and the FileTokenInfo
 * separator so that FileTokenInfo can parse it back. Default storage tokens are returned as the
 * server issued them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage
{
    public class UploadHelper
    {
        private static Dictionary<StorageType, IUploader> _uploaders;
        private static Func<string, string> _getAuthorization;

        /// <summary>
        /// Only DefaultStorage and UCloudStorage are registered; any other type throws
        /// KeyNotFoundException when UploadFile looks it up.
        /// </summary>
        static UploadHelper()
        {
            _uploaders = new Dictionary<StorageType, IUploader>();
            _uploaders.Add(StorageType.DefaultStorage, new VCloudStorageUploader());
            _uploaders.Add(StorageType.UCloudStorage, new ObjectStorageUploader());
        }

        /// <summary>
        /// 获取签名
        /// </summary>
        public static Func<string, string> GetAuthorization
        {
            get => _getAuthorization; 
            // Must be set before object storage uploads, since ObjectStorageUploader calls the
            // function without a null check.
            set
            {
                if (_getAuthorization != value)
                {
                    _getAuthorization = value;
                }
            }
        }

        public static string UploadFile(StorageInfo storageInfo,
            string filePath, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, bool isReturnCDNUrl = true)
        {
            var type = storageInfo.StorageType;
            var fileToken = _uploaders[type].UploadFile(storageInfo, filePath, accountId, progress, cancelTokenSource, isReturnCDNUrl, GetAuthorization);
            if (type == StorageType.UCloudStorage)
            {
                // Example: a URL u becomes "<numeric type>!U$u".
                fileToken = string.Format("{0}{1}{2}", (int)type, FileTokenInfo.TokenSplitor[0], fileToken);
            }

            Logger.WriteLineInfo("Upload file result :" + fileToken);
            return fileToken;
        }
    }
}
