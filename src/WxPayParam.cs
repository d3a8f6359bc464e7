using System;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.Json;
namespace RalroNia
{
    /// <summary>
    /// RFC3339格式时间转换，为空时取当前时间后10分钟
    /// </summary>
    public class RFC3339DateTimeConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// Reading is left to the default DateTime handling of the given options.
        /// </summary>
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<DateTime?>(ref reader, options);
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            // A null value becomes now plus 10 minutes. TimeExpire itself is skipped when null by
            // its JsonIgnore, so this fallback applies only where the converter is called with
            // null.
            var time = value ?? DateTime.Now.AddMinutes(10);
            // The time with its own offset (zero for UTC, else local), for example
            // ...T14:05:00+08:00, with colons whatever the culture. Seconds are kept, with no
            // fraction.
            JsonSerializer.Serialize(writer, new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture), options);
        }
    }
    /// <summary>
    /// 微信支付下单公共参数
    /// </summary>
    public class WxPayParam
    {
        /// <summary>
        /// 商品描述
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        /// <summary>
        /// 商户订单号
        /// </summary>
        [JsonPropertyName("out_trade_no")]
        public string? OutTradeNo { get; set; }
        /// <summary>
        /// 订单失效时间，该时间为支付的截至时间，支付成功了也将失效
        /// </summary>
        [JsonPropertyName("time_expire")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? TimeExpire { get; set; }
        /// <summary>
        /// 附加数据，在支付通知中会原样返回，可作为自定义参数使用
        /// </summary>
        [JsonPropertyName("attach")]
        public string? Attach { get; set; }
        /// <summary>
        /// 通知支付结果地址
        /// 一定要是公网可访问的地址，并以https开头。请不要使用http这种不安全的协议
        /// </summary>
        [JsonPropertyName("notify_url")]
        public string? NotifyUrl { get; set; }
        /// <summary>
        /// 商品标记，代金券或立减优惠功能的参数
        /// </summary>
        [JsonPropertyName("goods_tag")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? GoodsTag { get; set; }
        /// <summary>
        /// 开发票入口开放标识
        /// 传入true时，支付成功消息和支付详情页将出现开票入口。需要在微信支付商户平台或微信公众平台开通电子发票功能，传此字段才可生效
        /// </summary>
        [JsonPropertyName("support_fapiao")]
        public bool SupportFapiao { get; set; }
        /// <summary>
        /// 订单金额信息
        /// </summary>
        [JsonPropertyName("amount")]
        public WxPayParamAmount? Amount { get; set; }
        /// <summary>
        /// 结算信息
        /// </summary>
        [JsonPropertyName("settle_info")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WxPayParamSettleInfo? SettleInfo { get; set; }
        /// <summary>
        /// 优惠功能
        /// 非必填
        /// </summary>
        [JsonPropertyName("detail")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WxPayParamDetail? Detail { get; set; }
        /// <summary>
        /// 支付场景描述
        /// 非必填
        /// </summary>
        [JsonPropertyName("scene_info")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WxPayParamSceneInfo? SceneInfo { get; set; }
    }
    /// <summary>
    /// 场景信息
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    public class WxPayParamSceneInfo
    {
        /// <summary>
        /// 支付者IP地址
        /// 使用付款码支付必填
        /// </summary>
        [JsonPropertyName("payer_client_ip")]
        public string? PayerClientIp { get; set; }
        /// <summary>
        /// 商户端设备号
        /// 使用付款码支付不填
        /// </summary>
        [JsonPropertyName("device_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? DeviceId { get; set; }
        /// <summary>
        /// 商户门店信息
        /// </summary>
        [JsonPropertyName("store_info")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WxPayParamStoreInfo? StoreInfo { get; set; }
    }
    /// <summary>
    /// 付款码支付场景参数信息
    /// </summary>
    public class WxPayParamStoreInfo
    {
        /// <summary>
        /// 门店唯一标识
        /// 如果商户的门店没有编号，也可以使用门店名称。建议不超过32个字符
        /// </summary>
        [JsonPropertyName("id")]
        public string? StoreId { get; set; }
        /// <summary>
        /// 门店名称
        /// 建议不超过256个字符
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        /// <summary>
        /// 地区编码
        /// 详细描述见[微信提供的文档](https://wechatpay-api.gitbook.io/wechatpay-api-v3/terminology/area-code)
        /// </summary>
        [JsonPropertyName("area_code")]
        public string? AreaCode { get; set; }
        /// <summary>
        /// 详细地址
        /// 建议不超过512个字符
        /// </summary>
        [JsonPropertyName("address")]
        public string? Address { get; set; }
    }
    /// <summary>
    /// 订单金额信息
    /// </summary>
    public class WxPayParamAmount
    {
        /// <summary>
        /// 总金额
        /// 单位为分
        /// </summary>
        [JsonPropertyName("total")]
        public int Total { get; set; }
        /// <summary>
        /// 货币类型
        /// 默认为CNY，人民币
        /// </summary>
        [JsonPropertyName("currency")]
        public string? Currency { get; set; }
    }
    /// <summary>
    /// 结算信息
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    public class WxPayParamSettleInfo
    {
        /// <summary>
        /// 是否指定分账
        /// 参数传入true表示传入订单参数后，执行分账操作需取微信订单号和商户订单号
        /// </summary>
        [JsonPropertyName("profit_sharing")]
        public bool ProfitSharing { get; set; }
    }
    /// <summary>
    /// 优惠功能额外描述类
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    public class WxPayParamDetail
    {
        /// <summary>
        /// 订单原价
        /// 1.商户侧一张小票订单可能被分多次支付，订单原价用于记录整张小票的交易金额。
        /// 2.当订单原价与支付金额不相等，则不享受优惠。
        /// 3.该字段主要用于防止同一张小票分多次支付，以享受多次优惠的情况，正常支付订单不必上传此参数。
        /// </summary>
        [JsonPropertyName("cost_price")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int CostPrice { get; set; }
        /// <summary>
        /// 商品小票ID
        /// </summary>
        [JsonPropertyName("invoice_id")]
        public int InvoiceId { get; set; }
        /// <summary>
        /// 单品列表
        /// 商品详情
        /// </summary>
        [JsonPropertyName("goods_detail")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WxPayParamGoodsDetail[]? GoodsDetail { get; set; }
    }
    /// <summary>
    /// 商品详情，微信优惠功能使用
    /// </summary>
    public class WxPayParamGoodsDetail
    {
        /// <summary>
        /// 商户侧商品编码
        /// 由半角的大小写字母、数字、中划线、下划线中的一种或几种组成
        /// </summary>
        [JsonPropertyName("merchant_goods_id")]
        public string? MerchantGoodsId { get; set; }
        /// <summary>
        /// 微信支付定义的统一商品编号
        /// 没有可不传
        /// </summary>
        [JsonPropertyName("wechatpay_goods_id")]
        public string? WechatpayGoodsId { get; set; }
        /// <summary>
        /// 商品名称
        /// 商品的实际名称
        /// </summary>
        [JsonPropertyName("goods_name")]
        public string? GoodsName { get; set; }
        /// <summary>
        /// 商品数量
        /// </summary>
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
        /// <summary>
        /// 商品单价，单位为分
        /// </summary>
        [JsonPropertyName("unit_price")]
        public int UnitPrice { get; set; }
    }
}
