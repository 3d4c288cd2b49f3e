/*
 * Contract for uploading a local file described by a StorageInfo, returning a string.
 */
using System;
using System.Threading;

namespace Alsaren.vCloud.Common.Storage.Upload
{
    public interface IUploader
    {
        #region Methods

        string UploadFile(StorageInfo storageInfo, string filePath, string accountId, Action<double> progress, CancellationTokenSource cancelTokenSource,bool isReturnCDNUrl,Func<string,string> GetAuthentication);

        #endregion
    }
}
