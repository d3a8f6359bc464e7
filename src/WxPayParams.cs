using System.Text.Json.Serialization;
using System.Xml.Serialization;
using System.Text.Json;
namespace RalroNia {


    /// <summary>
    /// 支付请求支付者参数
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    public class WxPayerParam
    {
        /// <summary>
        /// 用户在直连商户appid下的唯一标识。
        /// </summary>
        [JsonPropertyName("openid")]
        public string? Openid { get; set; }
    }
    /// <summary>
    /// 服务商模式支付者
    /// </summary>
    public class WxPartnerPayerParam
    {
        /// <summary>
        /// 用户在服务商appid下的唯一标识。
        /// </summary>
        [JsonPropertyName("sp_openid")]
        public string? SpOpenid { get; set; }
        /// <summary>
        /// 用户在子商户appid下的唯一标识
        /// </summary>
        [JsonPropertyName("sub_openid")]
        public string? SubOpenid { get; set; }
    }
    /// <summary>
    /// 构建下单参数
    /// </summary>
    public class WxPayParams : WxPayParam
    {
        /// <summary>
        /// 直连商户申请的公众号或移动应用appid
        /// </summary>
        [JsonPropertyName("appid")]
        public string? AppId { get; set; }
        /// <summary>
        /// 直连商户的商户号，由微信支付生成并下发
        /// </summary>
        [JsonPropertyName("mchid")]
        public string? MchId { get; set; }
    }


    /// <summary>
    /// 合作伙伴参数
    /// </summary>
    public class WxPayPartnerParams : WxPayParam
    {
        /// <summary>
        /// 服务商申请的公众号或移动应用appid
        /// </summary>
        [JsonPropertyName("sp_appid")]
        public string? SpAppid { get; set; }
        /// <summary>
        /// 服务商户号
        /// </summary>
        [JsonPropertyName("sp_mchid")]
        public string? SpMchid { get; set; }
        /// <summary>
        /// 服务商模式下的子商户公众账号ID
        /// <remark>当前调用接口小程序下单接口，取值如下：微信分配的子商户公众账号ID。</remark>
        /// </summary>
        [JsonPropertyName("sub_appid")]
        public string? SubAppid { get; set; }
        /// <summary>
        /// 服务商模式下的子商户号
        /// </summary>
        [JsonPropertyName("sub_mchid")]
        public string? SubMchid { get; set; }
    }
}
