/*
 * Tests WxPayApi's static helpers without a server. The first builds a payment notification whose
 * resource is the order JSON encrypted as the platform does, then checks what
 * GetTransActionMessageFromContent decrypts and maps. The second checks that GetApiPaySign signs
 * the appid, timestamp, nonce and prepay_id line with the merchant key.
 */
using System.Text.Json;
using static RalroNia.Tests.CryptoTests;

namespace RalroNia.Tests;

public class NotifyTests
{
    /// <summary>
    /// The decrypted order, with one promotion that carries one goods line, so the test also
    /// reaches the nested lists.
    /// </summary>
    const string Order = """
        {"appid":"wx0000000000000001","mchid":"1900000001","out_trade_no":"T1001","transaction_id":"4200001","trade_type":"JSAPI",
         "trade_state":"SUCCESS","trade_state_desc":"支付成功","attach":"tag","success_time":"2026-12-13T10:00:00+08:00",
         "amount":{"total":100,"payer_total":90,"currency":"CNY","payer_currency":"CNY"},"payer":{"openid":"openid-1"},
         "promotion_detail":[{"coupon_id":"C1","scope":"GLOBAL","type":"CASH","amount":10,
           "goods_detail":[{"goods_id":"G1","quantity":1,"unit_price":100,"discount_amount":10}]}]}
        """;

    /// <summary>
    /// Encrypts Order under the given key with the 12-character nonce and associated data
    /// "transaction". Passing a key other than the one the parser gets stands for a notification
    /// under the wrong key.
    /// </summary>
    static string Notification(string key) => JsonSerializer.Serialize(new
    {
        id = "N1",
        create_time = "2026-12-13T10:00:01+08:00",
        event_type = "TRANSACTION.SUCCESS",
        resource_type = "encrypt-resource",
        summary = "支付成功",
        resource = new { algorithm = "AEAD_AES_256_GCM", associated_data = "transaction", nonce = "fdasflkja484", ciphertext = AesGcmEncrypt(Order, "fdasflkja484", "transaction", key) },
    });

    [Fact]
    public void NotificationDecryptsIntoTheOrderWithItsPromotionGoods()
    {
        var message = WxPayApi.GetTransActionMessageFromContent(Notification(ApiV3Key), ApiV3Key, out var notify);

        Assert.Equal("TRANSACTION.SUCCESS", notify.EventType);
        Assert.Equal(("T1001", "4200001", "JSAPI", "SUCCESS"), (message.OutTradeNo, message.TransactionId, message.TradeType, message.TradeState));
        Assert.Equal(("wx0000000000000001", "1900000001", "openid-1"), (message.AppId, message.MchId, message.Payer?.Openid));
        // payer_total is 90 because the total of 100 minus the coupon of 10 leaves 90; the test
        // checks that this field is read as given.
        Assert.Equal(90, message.Amount?.PayerTotal);
        var promotion = Assert.Single(message.Promotions!);
        // The scope and type strings "GLOBAL" and "CASH" must map onto the enum members of the
        // same names.
        Assert.Equal((WxPromotionScope.GLOBAL, WxPromotionType.CASH, 10), (promotion.PromotionScope, promotion.PromotionType, promotion.Amount));
        Assert.Equal("G1", Assert.Single(promotion.Goods!).Id);
    }

    [Fact]
    public void NotificationWithoutResourceOrWithAnotherKeyThrows()
    {
        // A notification without resource makes the parser throw NullReferenceException, and the
        // test pins that exact type.
        Assert.Throws<NullReferenceException>(() => WxPayApi.GetTransActionMessageFromContent("""{"id":"N2"}""", ApiV3Key, out _));
        Assert.ThrowsAny<Exception>(() => WxPayApi.GetTransActionMessageFromContent(Notification(ApiV3Key.Replace('0', '9')), ApiV3Key, out _));
    }

    [Fact]
    public void PaySignVerifiesOverTheReturnedTimestampAndNonce()
    {
        var sign = WxPayApi.GetApiPaySign("T1001", "wx0000000000000001", "wx201410272009395522657a690389285100", MerchantP12, MchId);

        Assert.Equal(("T1001", "wx201410272009395522657a690389285100"), (sign.OrderId, sign.PrepayId));
        // Rebuilds the text the pay sign covers from the returned timestamp and nonce: appid,
        // timestamp, nonce and "prepay_id=" plus the id, each ending in a newline.
        string text = $"wx0000000000000001\n{sign.TimeStamp}\n{sign.Nonce}\nprepay_id=wx201410272009395522657a690389285100\n";
        Assert.True(WxHttpHandler.RSAVerifyData(text, sign.Sign!, MerchantPem));
    }
}
