/*
 * Declares the operations a storage backend exposes. StorageTypeName and StorageUrl identify it.
 * The UploadFile overloads send a byte array or a file path and return a string. The GetFile
 * family returns content as an IBuffer, writes it to a path, or yields a sequence of byte arrays
 * for a list of tokens. Each operation takes an ITcpCreator for its connection plus an optional
 * progress callback and CancellationTokenSource, and most read operations also take an int timeout
 * that defaults to 0. Several have Task-returning counterparts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;

namespace Alsaren.vCloud.Common.Storage
{
    public interface IStorageRealize
    {
        #region Properties

        string StorageTypeName { get; }
        string StorageUrl { get; }

        #endregion

        #region Methods

        /// <summary>
        /// The only upload overload without an accountId parameter.
        /// </summary>
        string UploadFile(ITcpCreator creator, byte[] fileData, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        Task<string> UploadFileAsync(ITcpCreator creator, byte[] fileData, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        string UploadFile(ITcpCreator creator, byte[] fileData, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        string UploadFile(ITcpCreator creator, string filePath, string accountId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        /// <summary>
        /// These lookups take an exam data id instead of a file token.
        /// </summary>
        IBuffer GetFileByExamdataId(ITcpCreator creator, string examDataId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        IBuffer GetFileFirstImageByExamDataId(ITcpCreator creator, string examDataId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        Task<IBuffer> GetFileFirstImageByExamDataIdAsync(ITcpCreator creator, string examDataId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        IBuffer GetFile(ITcpCreator creator, string fileToken, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        /// <summary>
        /// The long from and to arguments select a span of the file instead of the whole content.
        /// </summary>
        IBuffer GetFile(ITcpCreator creator, string fileToken, long from, long to, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        Task<IBuffer> GetFileAsync(ITcpCreator creator, string fileToken, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        Task<IBuffer> GetFileAsync(ITcpCreator creator, string fileToken, long from, long to, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        Task<IBuffer> GetFileByExamDataIdAsync(ITcpCreator creator, string examDataId, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, int timeout = 0);
        /// <summary>
        /// Writes to filePath and returns nothing, unlike the IBuffer-returning overloads.
        /// </summary>
        void GetFile(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        Task GetFileAsync(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);
        /// <summary>
        /// dedicatedClientLeaf lets the caller hand in an existing ClientLeaf; it defaults to null.
        /// </summary>
        IEnumerable<byte[]> GetFiles(ITcpCreator creator, List<string> fileTokens, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null, ClientLeaf dedicatedClientLeaf = null);
        /// <summary>
        /// Has the same parameters as the path-writing GetFile.
        /// </summary>
        void GetFileFromSrcStorage(ITcpCreator creator, string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);

        #endregion
    }
}
