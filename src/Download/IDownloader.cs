/*
 * Common entry point both downloaders implement, taking a parsed token and a destination path.
 */
using System;
using System.Threading;

namespace Alsaren.vCloud.Common.Storage.Download
{
    public interface IDownloader
    {
         void GetFile(FileTokenInfo fileTokenInfo, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
    }
}
