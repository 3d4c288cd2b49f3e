/*
 * A settings bag holding storage node URL sets, upload settings, two server flags and a cloud
 * storage configuration string. StorageNodeItems has the list shape that
 * NodeMapping.NodeMappingInilization accepts.
 */
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class StorageConfig
    {
        #region Public Properties

        public IList<StorageNodeItem> StorageNodeItems { get; set; }
        public StorageUploadConfig StorageUploadConfig { get; set; }

        public bool IsUCloudServer { get; set; }

        public bool IsInteralServer { get; set; }

        public string CloudStorageConfig { get; set; }

        #endregion
    }
}
