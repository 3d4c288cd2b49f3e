using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage.Download
{
    /// <summary>
    /// Sends a file token to the downloader registered for its storage type.
    /// </summary>
    public class DownloadHelper
    {
        #region Static Fields

        private static Dictionary<StorageType,IDownloader> _storagers;

        #endregion
        /// <summary>
        /// Only DefaultStorage and UCloudStorage are registered; any other type makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        static DownloadHelper()
        {
            _storagers = new Dictionary<StorageType, IDownloader>();
            _storagers.Add(StorageType.DefaultStorage, new VCloudStorageDownloader());
            _storagers.Add(StorageType.UCloudStorage, new ObjectStorageDownloader());
        }

        #region Public Methods

        public static void GetFile(string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            Logger.WriteLineInfo("Get file done with file token:" + fileToken);
            // The token is parsed once; its storage type picks the downloader.
            var fileTokenInfo = new FileTokenInfo(fileToken);
            _storagers[fileTokenInfo.StorageType].GetFile(fileTokenInfo, filePath, progress, cancelTokenSource);
        }

        #endregion
    }
}
