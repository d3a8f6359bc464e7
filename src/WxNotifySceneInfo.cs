using System.Text.Json.Serialization;

namespace RalroNia
{
    /// <summary>
    /// 场景响应信息
    /// </summary>
    public class WxNotifySceneInfo
    {
        /// <summary>
        /// 设备号
        /// </summary>
        [JsonPropertyName("device_id")]
        public string? DeviceId { get; set; }
    }
}
