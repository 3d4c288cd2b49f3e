/*
 * Describes an upload target: a storage type, a URL for the internal storage and a JSON
 * configuration for object storage. Assigning Config deserialises it into StorageConfig and copies
 * its upload config, node items and server flags onto this object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Alsaren.vCloud.Common.Storage.ObjectStorageInfo;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage.Upload
{
    public class StorageInfo
    {
        private string _config;

        /// <summary>
        /// 存储类型，其中：0为云端分发及存储服务的内部存储( DefaultStorage)，1为优刻得对象存储服务(UCloudStorage)
        /// </summary>
        public StorageType StorageType { get; set; }

        /// <summary>
        /// 存储地址，如果StorageType为DefaultStorage的时候可用
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 对象存储的配置信息
        /// </summary>
        public string Config
        {
            get => _config;
            set
            {
                // Assigning the same string again skips deserialisation, so values set directly on
                // IsUCloudServer or IsInteralServer survive it.
                if(_config != value)
                {
                    _config = value;
                    var objConfiguration = JsonConvert.DeserializeObject<StorageConfig>(_config);
                    // A JSON null literal yields no object, which leaves the previously derived
                    // values in place.
                    if (objConfiguration != null)
                    {
                        #region 参数对应

                        StorageUploadConfig = objConfiguration.StorageUploadConfig;
                        StorageNodeItems = objConfiguration.StorageNodeItems;
                        IsUCloudServer = objConfiguration.IsUCloudServer;
                        IsInteralServer = objConfiguration.IsInteralServer;

                        #endregion
                    }
                }
            }
        }

        /// <summary>
        /// 获取对象存储的存储权限信息
        /// </summary>
        public StorageUploadConfig StorageUploadConfig { get; private set; }


        /// <summary>
        /// 获取对象存储的存储节点映射信息
        /// </summary>
        public IList<StorageNodeItem> StorageNodeItems { get; private set; }


        /// <summary>
        /// 是否是优刻得的服务器
        /// </summary>
        public bool IsUCloudServer { get; set; }

        public bool IsInteralServer { get; set; }


        public override string ToString()
        {
            // Includes the full Config text; VCloudStorageUploader puts this string into its
            // offline error message.
            return $"s:{StorageType},u:{Url},c:{Config} ";
        }
    }
}
