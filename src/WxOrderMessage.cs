using System;
using System.Text.Json.Serialization;

namespace RalroNia
{
    /// <summary>
    /// 预下单关联的交易数据
    /// </summary>
    public class WxOrderMessage : WxOrderMessageBase
    {
        /// <summary>
        /// 订单金额信息 (部分增加)
        /// </summary>
        [JsonPropertyName("amount")]
        public WxNotifyAmount? Amount { get; set; }

        /// <summary>
        /// 场景信息 
        /// </summary>
        [JsonPropertyName("scene_info")]
        public WxNotifySceneInfo? SceneInfo { get; set; }

        /// <summary>
        /// 优惠功能 (新增)
        /// </summary>
        [JsonPropertyName("promotion_detail")]
        public WxNotifyPromotion[]? Promotions { get; set; }
    }

    /// <summary>
    /// 预下单关联的交易数据-基础
    /// </summary>
    public class WxOrderMessageBase
    {
        /// <summary>
        /// 商户订单号
        /// </summary>
        [JsonPropertyName("out_trade_no")]
        public string? OutTradeNo { get; set; }

        /// <summary>
        /// 微信交易号
        /// </summary>
        [JsonPropertyName("transaction_id")]
        public string? TransactionId { get; set; }

        /// <summary>
        /// 交易类型:JSAPI,NATIVE,APP,微信支付终端设备号,商户系统设备号
        /// </summary>
        [JsonPropertyName("trade_type")]
        public string? TradeType { get; set; }

        /// <summary>
        /// 交易状态：SUCCESS,REFUND,NOTPAY,CLOSED,REVOKED,USERPAYING,PAYERROR
        /// </summary>
        [JsonPropertyName("trade_state")]
        public string? TradeState { get; set; }

        /// <summary>
        /// 交易状态描述
        /// </summary>
        [JsonPropertyName("trade_state_desc")]
        public string? TradeStateDesc { get; set; }

        /// <summary>
        /// 付款银行
        /// </summary>
        [JsonPropertyName("bank_type")]
        public string? BankType { get; set; }

        /// <summary>
        /// 附加数据
        /// </summary>
        [JsonPropertyName("attach")]
        public string? Attach { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        [JsonPropertyName("success_time")]
        public DateTime SuccessTime { get; set; }
    }
}
