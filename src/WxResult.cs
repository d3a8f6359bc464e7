using System.Text.Json.Serialization;

namespace RalroNia
{
    /// <summary>
    /// 通知响应
    /// </summary>
    public class WxResult
    {
        /// <summary>
        /// 通知响应代码
        /// </summary>
        [JsonPropertyName("errcode")]
        public WxResultType ErrCode { get; set; }
        /// <summary>
        /// 成功时为ok，失败时为具体错误信息
        /// </summary>
        [JsonPropertyName("errmsg")]
        public string? ErrMessage { get; set; }
    }
}
