/*
 * File name, path and length, together with the request URL and Authorization inherited from
 * ObjectFileSignOutput.
 */
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class ObjectFileInfo : ObjectFileSignOutput
    {
        #region Public Properties

        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long FileLength { get; set; }

        #endregion
    }
}
