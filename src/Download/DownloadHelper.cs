/*
 * Routes a download by storage backend. The file token is parsed into a FileTokenInfo, and its
 * StorageType picks one of two downloaders registered once in the static constructor. That
 * downloader then writes the file to filePath. The same downloader instances are shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage.Download
{
    public class DownloadHelper
    {
        #region Static Fields

        private static Dictionary<StorageType,IDownloader> _downloaders;

        #endregion
        /// <summary>
        /// Only DefaultStorage and UCloudStorage are registered; any other type makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        static DownloadHelper()
        {
            _downloaders = new Dictionary<StorageType, IDownloader>();
            _downloaders.Add(StorageType.DefaultStorage, new VCloudStorageDownloader());
            _downloaders.Add(StorageType.UCloudStorage, new ObjectStorageDownloader());
        }

        #region Public Methods

        public static void GetFile(string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            Logger.WriteLineInfo("Get file done with file token:" + fileToken);
            var fileTokenInfo = new FileTokenInfo(fileToken);
            // Progress and cancellation are passed unchanged to the selected downloader.
            _downloaders[fileTokenInfo.StorageType].GetFile(fileTokenInfo, filePath, progress, cancelTokenSource);
        }

        #endregion
    }
}
