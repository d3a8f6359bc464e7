using System.Text.Json.Serialization;

namespace RalroNia
{
    /// <summary>
    /// 微信请求的响应内容的错误信息
    /// </summary>
    public class WxResponseError : IWxResponseError
    {
        /// <summary>
        /// 微信错误代码
        /// </summary>
        [JsonPropertyName("errcode")]
        public int ErrCode { get; set; }
        /// <summary>
        /// 微信错误信息
        /// </summary>
        [JsonPropertyName("errmsg")]
        public string? ErrMessage { get; set; }
    }
}
