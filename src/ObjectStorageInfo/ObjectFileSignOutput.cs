/*
 * Holds a request URL and its Authorization value as plain settable strings.
 */
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class ObjectFileSignOutput
    {
        #region Public Properties

        public string RequestUrl { get; set; }
        public string Authorization { get; set; }

        #endregion
    }
}
