/*
 * Carries the main, identity and sync server hosts, an HTTPS flag and static server URLs; the
 * parameterless constructor leaves empty strings, false and an empty list.
 */
using System.Collections.Generic;

namespace BrinoRex.Core
{
    /// <summary>
    /// 多端通用的服务器配置模型
    /// </summary>
    public class ServerConfigModel
    {
        public string MainServerHost { get; set; } = "";
        public string IdServerHost { get; set; } = "";
        public string SyncServerHost { get; set; } = "";
        public bool IsHttps { get; set; } = false;
        public List<string> StaticServerUrls { get; set; } = new List<string>();

        public ServerConfigModel()
        {
        }

        public ServerConfigModel(string main, string id, string sync, bool https, List<string> staticUrls)
        {
            MainServerHost = main;
            IdServerHost = id;
            SyncServerHost = sync;
            IsHttps = https;
            // The list passed in is stored as given, not copied.
            StaticServerUrls = staticUrls;
        }
    }
}
