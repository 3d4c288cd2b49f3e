// Stand-in for the maker's Alsaren.vCloud.Protocol.* library: the storage type and the storage
// request and reply messages.
using System.Collections.Generic;
using Alsaren.IUS.Common.IO;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum StorageType
    {
        DefaultStorage = 0,
        UCloudStorage = 1,
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Common
{
    public class ResultMessage : Message
    {
        public int ResultCode { get; set; }

        public static ResultMessage Convert(Message message) => message as ResultMessage;
    }

    /// <summary>
    /// A result with a non-zero code, and the description of what failed.
    /// </summary>
    public class ErrorResult : ResultMessage
    {
        public string Description { get; set; }

        public static ErrorResult From(ResultMessage message) => message?.ResultCode != 0 ? message as ErrorResult : null;
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Client.Storage
{
    /// <summary>
    /// Without Count the data is one whole file; with it, block Index of Count.
    /// </summary>
    public class StoreFileRequest : Message
    {
        public IBuffer FileData { get; set; }

        public int Index { get; set; }

        public int Count { get; set; }
    }

    public class StoreFileSuccess : Message
    {
        public string FileToken { get; set; }

        public static StoreFileSuccess Convert(Message message) => message as StoreFileSuccess;
    }

    public class ClientUploadStorageFileInfoMessage
    {
        public IBuffer FileData { get; set; }

        public string Id { get; set; }

        public string FileMd5 { get; set; }

        public string AccountId { get; set; }

        public int FileSize { get; set; }

        public int FilePosition { get; set; }

        public string FileToken { get; set; }

        public string CacheFileName { get; set; }
    }

    public class UploadStoreFileRequest : Message
    {
        public ClientUploadStorageFileInfoMessage ClientUploadStorageFileInfoMessage { get; set; }
    }

    public class UploadStoreFileResult : Message
    {
        public ClientUploadStorageFileInfoMessage ClientUploadStorageFileInfoMessage { get; set; }

        public static UploadStoreFileResult Convert(Message message) => message as UploadStoreFileResult;
    }

    public class DownloadStorageFileRequest : Message
    {
        public string FileToken { get; set; }

        public int FilePosition { get; set; }

        public int BlockSize { get; set; }
    }

    public class DownloadStorageFileByExamDataIdRequest : Message
    {
        public string ExamDataId { get; set; }
    }

    public class DownloadStorageFileResult : Message
    {
        public IBuffer FileData { get; set; }

        public long FileSize { get; set; }

        public static DownloadStorageFileResult Convert(Message message) => message as DownloadStorageFileResult;
    }

    public class GetFilesRequest : Message
    {
        public List<string> FileTokens { get; set; }
    }

    public class GetFilesSuccess : Message
    {
        public List<IBuffer> FileDatas { get; set; }

        public static GetFilesSuccess Convert(Message message) => message as GetFilesSuccess;
    }
}
