/*
 * Contract for fetching a URL into a local file with optional progress, with success reported as a
 * bool.
 */
using System;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public interface IObjectStorage
    {
        #region Public Methods

        bool DownloadFile(string filePath, string requestUrl, Action<double> progressCallback = null);

        #endregion
    }
}
