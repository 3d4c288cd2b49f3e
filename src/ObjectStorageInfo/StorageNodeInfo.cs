/*
 * Three URL forms of one storage node; NodeMapping swaps any one for another.
 */
namespace Alsaren.vCloud.Common.Storage.ObjectStorageInfo
{
    public class StorageNodeInfo
    {
        public string Inner { get; set; }

        public string Default { get; set; }

        public string CDN { get; set; }
    }
}
