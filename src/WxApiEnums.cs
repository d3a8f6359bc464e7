using System.Text.Json.Serialization;

namespace RalroNia
{

    /// <summary>
    /// 优惠券使用范围 GLOBAL：全场代金券SINGLE
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WxPromotionScope
    {
        /// <summary>
        /// Explicit values fix the numbers each member maps to. Reordering does not change them.
        /// </summary>
        GLOBAL = 0,
        SINGLE = 1
    }

    /// <summary>
    /// 优惠类型
    /// 代金券，需要走结算资金的优惠
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WxPromotionType
    {
        CASH = 0,
        NOCASH = 1
    }


    /// <summary>
    /// 微信API返回结果类型
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WxResultType
    {
        /// <summary>
        /// ChackAccessToken treats errcode 0 as success by comparing against this member.
        /// </summary>
        SUCCESS = 0,
        FAIL = 1
    }
    /// <summary>
    /// 交易类型
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WxTradeType
    {
        /// <summary>
        /// The values are fixed so the numbers stay the same if members are added or moved.
        /// </summary>
        JSAPI = 0,
        NATIVE = 1,
        APP = 2,
        MICROPAY = 3,
        MWEB = 4,
        FACEPAY = 5
    }


    /// <summary>
    /// 交易状态
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WxTradeState
    {
        /// <summary>
        /// 微信支付成功
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// 已退款
        /// </summary>
        REFUND = 1,
        /// <summary>
        /// 未支付
        /// </summary>
        NOTPAY = 2,
        /// <summary>
        /// 已关闭
        /// </summary>
        CLOSED = 3,
        /// <summary>
        /// 已撤销（付款码支付）
        /// </summary>
        REVOKED = 4,
        /// <summary>
        /// 用户支付中（付款码支付）
        /// </summary>
        USERPAYING = 5,
        /// <summary>
        /// 支付失败(其他原因，如银行返回失败)
        /// </summary>
        PAYERROR = 6
    }
}
