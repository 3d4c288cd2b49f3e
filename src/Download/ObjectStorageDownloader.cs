using System;
using System.Threading;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;

namespace Alsaren.vCloud.Common.Storage.Download
{
    /// <summary>
    /// Downloads an object-storage file from the URL carried in the token.
    /// </summary>
    public class ObjectStorageDownloader : IDownloader
    {
        public void GetFile(FileTokenInfo fileTokenInfo, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            var fileReadUrl = fileTokenInfo.Url;

            // The boolean result is discarded, so a failed download is not reported to the caller.
            // The transfer reports percent 0–100, scaled to 0–1 to match the other downloader.
            ObjectStorageSingle.Instance.DownloadFile(filePath, fileReadUrl, per => progress?.Invoke(per / 100));
        }
    }
}
