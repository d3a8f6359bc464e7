using System.Text.Json.Serialization;

namespace RalroNia
{
    /// <summary>
    /// 商品信息
    /// </summary>
    public class WxNotifyPromotionGoods
    {
        /// <summary>
        /// 商品Id
        /// </summary>
        [JsonPropertyName("goods_id")]
        public string? Id { get; set; }
        /// <summary>
        /// 商品数量
        /// </summary>
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
        /// <summary>
        /// 商品单价
        /// </summary>
        [JsonPropertyName("unit_price")]
        public int UnitPrice { get; set; }

        /// <summary>
        /// 优惠金额
        /// </summary>
        [JsonPropertyName("discount_amount")]
        public int DiscountAmount { get; set; }

        /// <summary>
        /// 商品备注
        /// </summary>
        [JsonPropertyName("goods_remark")]
        public string? Remark { get; set; }
    }

    /// <summary>
    /// 优惠券金额
    /// </summary>
    public class WxNotifyPromotion
    {
        /// <summary>
        /// 优惠券ID
        /// </summary>
        [JsonPropertyName("coupon_id")]
        public string? CouponId { get; set; }

        /// <summary>
        /// 优惠名称
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// 优惠范围：GLOBAL:全场代金券，SINGLE:单品优惠
        /// </summary>
        [JsonPropertyName("scope")]
        public WxPromotionScope PromotionScope { get; set; }

        /// <summary>
        /// 优惠类型：CASH:充值，NOCASH:预充值
        /// </summary>
        [JsonPropertyName("type")]
        public WxPromotionType PromotionType { get; set; }

        /// <summary>
        /// 优惠券面额
        /// </summary>
        [JsonPropertyName("amount")]
        public int Amount { get; set; }

        /// <summary>
        /// 批次ID
        /// </summary>
        [JsonPropertyName("stock_id")]
        public string? StockId { get; set; }

        /// <summary>
        /// 微信出资
        /// </summary>
        [JsonPropertyName("wechatpay_contribute")]
        public int WechatpayContribute { get; set; }

        /// <summary>
        /// 商户出资 
        /// </summary>
        [JsonPropertyName("merchant_contribute")]
        public int MerchantContribute { get; set; }

        /// <summary>
        /// 其他出资 
        /// </summary>
        [JsonPropertyName("other_contribute")]
        public int OtherContribute { get; set; }

        /// <summary>
        /// 币种 
        /// </summary>
        [JsonPropertyName("currency")]
        public string? Currency { get; set; }

        /// <summary>
        /// 优惠商品信息
        /// </summary>
        [JsonPropertyName("goods_detail")]
        public WxNotifyPromotionGoods[]? Goods { get; set; }
    }
}
