/*
 * Mutable progress record for one chunked upload: server-assigned id and cache file name, next
 * byte offset, total size, content MD5 and final token.
 */
namespace Alsaren.vCloud.Common.Storage
{
    public class UploadStorageFileInfo : IUploadStorageFileInfo
    {
        public string MD5 { get; set; }

        public string Id { get; set; }

        public string CacheFileName { get; set; }

        public int FilePosition { get; set; }

        public int FileSize { get; set; }

        public string FileToken { get; set; }
    }
}
