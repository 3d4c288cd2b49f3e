/*
 * Names a storage node and carries its URL forms; NodeMapping skips items whose info is null.
 */
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class StorageNodeItem
    {
        #region Public Properties

        public string Name { get; set; }

        public StorageNodeInfo StorageNodeInfo { get; set; }

        #endregion
    }
}
