using System.Text.Json.Serialization;

namespace RalroNia
{
    /// <summary>
    /// 支付通知回调数据集
    /// </summary>
    public class WxNotifyParam
    {
        /// <summary>
        /// 回调ID
        /// </summary>
        [JsonPropertyName("id")]
        public string? NotifyId { get; set; }
        /// <summary>
        /// 通知创建时间
        /// </summary>
        [JsonPropertyName("create_time")]
        public string? CreateTime { get; set; }
        /// <summary>
        /// 通知数据类型
        /// </summary>
        [JsonPropertyName("event_type")]
        public string? EventType { get; set; }
        /// <summary>
        /// 通知数据资源类型
        /// </summary>
        [JsonPropertyName("resource_type")]
        public string? ResourceType { get; set; }
        /// <summary>
        /// 通知数据的资源数据
        /// </summary>
        [JsonPropertyName("resource")]
        public WxNotifyResource? Resource { get; set; }

        /// <summary>
        /// 系统概括
        /// </summary>
        [JsonPropertyName("summary")]
        public string? Summary { get; set; }
    }

    /// <summary>
    /// 通知资源数据集
    /// </summary>
    public class WxNotifyResource
    {
        /// <summary>
        /// 加密算法
        /// </summary>
        [JsonPropertyName("algorithm")]
        public string? Algorithm { get; set; }
        /// <summary>
        /// 加密后内容
        /// </summary>
        [JsonPropertyName("ciphertext")]
        public string? CipherText { get; set; }
        /// <summary>
        /// 附加数据
        /// </summary>
        [JsonPropertyName("associated_data")]
        public string? AssociatedData { get; set; }
        /// <summary>
        /// 原始类型
        /// </summary>
        [JsonPropertyName("original_type")]
        public string? OriginalType { get; set; }
        /// <summary>
        /// 字符串随机数
        /// </summary>
        [JsonPropertyName("nonce")]
        public string? Nonce { get; set; }
    }

    /// <summary>
    /// 通知交易数据-合作商交易数据
    /// </summary>
    public class WxPartnerOrderMessage : WxOrderMessage
    {
        /// <summary>
        /// 服务商-应用ID
        /// </summary>
        [JsonPropertyName("sp_appid")]
        public string? SpAppid { get; set; }

        /// <summary>
        /// 服务商-商户号
        /// </summary>
        [JsonPropertyName("sp_mchid")]
        public string? SpMchid { get; set; }

        /// <summary>
        /// 子商户应用ID
        /// </summary>
        [JsonPropertyName("sub_appid")]
        public string? SubAppid { get; set; }

        /// <summary>
        /// 子商户编号
        /// </summary>
        [JsonPropertyName("sub_mchid")]
        public string? SubMchid { get; set; }

        /// <summary>
        /// 支付者 (新增)
        /// </summary>
        [JsonPropertyName("payer")]
        public new WxPartnerPayerParam? Payer { get; set; }
    }

    /// <summary>
    /// 通知交易数据
    /// </summary>
    public class WxPayOrderMessage : WxOrderMessage
    {
        /// <summary>
        /// 应用ID
        /// </summary>
        [JsonPropertyName("appid")]
        public string? AppId { get; set; }

        /// <summary>
        /// 商户ID
        /// </summary>
        [JsonPropertyName("mchid")]
        public string? MchId { get; set; }

        /// <summary>
        /// 支付者 (新增)
        /// </summary>
        [JsonPropertyName("payer")]
        public new WxPayerParam? Payer { get; set; }
    }
}
