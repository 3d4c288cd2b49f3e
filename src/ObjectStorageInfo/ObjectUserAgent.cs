/*
 * An immutable product name and version pair, set once in the constructor and read through
 * get-only properties.
 */
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class ObjectUserAgent
    {
        #region Public Constructors

        public ObjectUserAgent(string productName, string version)
        {
            ProductName = productName;
            Version = version;
        }

        #endregion

        #region Public Properties

        public string ProductName { get; }

        public string Version { get; }

        #endregion
    }
}
