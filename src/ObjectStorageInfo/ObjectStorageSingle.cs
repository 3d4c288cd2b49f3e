/*
 * Exposes one shared ObjectStorage through a static property; the private constructor stops the
 * holder itself being created.
 */
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class ObjectStorageSingle
    {
        private ObjectStorageSingle()
        {
        }

        #region Public Properties

        public static ObjectStorage Instance { get; } = new ObjectStorage();

        #endregion
    }
}
