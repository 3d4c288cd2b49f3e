namespace Alsaren.vCloud.Common.Storage
{
    /// <summary>
    /// Represents file information
    /// </summary>
    public interface IUploadStorageFileInfo
    {
        #region Properties

        /// <summary>
        /// Gets or sets MD5 code
        /// </summary>
        string MD5 { get; set; }
        /// <summary>
        /// Gets or sets file data ID
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Gets or sets cache file name
        /// </summary>
        string CacheFileName { get; set; }
        /// <summary>
        /// Gets or sets file position
        /// </summary>
        int FilePosition { get; set; }
        /// <summary>
        /// Gets or sets file size
        /// </summary>
        int FileSize { get; set; }
        /// <summary>
        /// Gets or sets file token
        /// </summary>
        string FileToken { get; set; }

        #endregion
    }
}
