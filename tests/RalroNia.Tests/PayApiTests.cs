using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using static RalroNia.Tests.CryptoTests;
using static RalroNia.Tests.StandInFixture;

namespace RalroNia.Tests;

public class PayApiTests(StandInFixture standIn) : IClassFixture<StandInFixture>, IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own random cache file.
    /// </summary>
    readonly string cache = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose()
    {
        // File.Delete does nothing when the file is absent. The ".real" file is only written by
        // AReplyThatDoesNotVerifyIsRefused.
        File.Delete(cache);
        File.Delete(cache + ".real");
    }

    WxApiCertManager CertManager(string host) => new(MchId, Serial, MerchantP12, ApiV3Key, cache, host);

    WxPayApi PayApi(WxApiCertManager? certManager, IWebProxy? proxy = null) =>
        new(MchId, Serial, MerchantP12, AppId, "https://localhost/notify", certManager, proxy, standIn.Host);

    [Fact]
    public void CertManagerDownloadsDecryptsAndCachesThePlatformCertificate()
    {
        var manager = CertManager(standIn.Host);
        // Construction alone has already downloaded the certificates and written the cache.
        Assert.True(File.Exists(cache));
        string serial = manager.Collecter!.Certificates.Single().SerialNumber;

        string? pem = manager.GetPublicKey(serial);

        Assert.Equal(serial, X509Certificate2.CreateFromPem(pem).SerialNumber);
        // An unknown serial gives null rather than an exception as long as certificates are held.
        Assert.Null(manager.GetPublicKey("00"));
        // A manager on a dead host can only read the cache written by the first manager, so
        // getting the same PEM back shows that the cache is used.
        Assert.Equal(pem, CertManager(DeadHost()).GetPublicKey(serial));
    }

    [Fact]
    public void AFailedUpdateKeepsTheCertificatesItHad()
    {
        string serial = CertManager(standIn.Host).Collecter!.Certificates.Single().SerialNumber;
        // With the wrong APIv3 key the download succeeds but decryption fails.
        var wrongKey = new WxApiCertManager(MchId, Serial, MerchantP12, ApiV3Key.Replace('0', '9'), cache, standIn.Host);
        var refused = new WxApiCertManager(MchId, "00", MerchantP12, ApiV3Key, cache, standIn.Host);

        foreach (var manager in new[] { wrongKey, refused })
        {
            // In both cases the update reports failure while the certificates cached before it
            // stay readable.
            Assert.False(manager.UpdateLocalCerts());
            Assert.NotNull(manager.GetPublicKey(serial));
        }
    }

    [Fact]
    public void AReplyWithoutSignatureHeadersIsReportedAsSuch()
    {
        // A bare 502 reply with none of the Wechatpay-* headers, so verification has no serial to
        // look up.
        var reply = new WxHttpResponse { Response = new HttpResponseMessage(HttpStatusCode.BadGateway), JsonResult = "" };

        Assert.Equal("请求结果中不包含公钥ID", Assert.Throws<NullReferenceException>(() => reply.RSAVerifyOk(CertManager(standIn.Host))).Message);
    }

    [Fact]
    public void NoCacheAndNoServerLeavesNoPublicKey()
    {
        // The random cache path has no file and the host is dead, so no certificate can be found
        // and GetPublicKey throws a plain Exception.
        Assert.Equal("平台证书无法获取！", Assert.Throws<Exception>(() => CertManager(DeadHost()).GetPublicKey("00")).Message);
    }

    [Fact]
    public void OrdersGiveAPrepayIdOrACodeUrl()
    {
        var api = PayApi(CertManager(standIn.Host));

        Assert.StartsWith("wx", api.JsApiPlaceOnOrder("openid-1", Guid.NewGuid().ToString("N"), "JSAPI商品", "tag", 100));
        Assert.StartsWith("wx", api.AppPlaceOnOrder(Guid.NewGuid().ToString("N"), "APP商品", "tag", 100));
        // The fixture's server lives for the whole class and refuses a reused out_trade_no, so
        // every order takes a fresh number; Native takes a long.
        Assert.StartsWith("weixin://", api.NativePlaceOnOrder(Random.Shared.NextInt64(1, long.MaxValue), "Native商品", "tag", 100));
        var refused = Assert.Throws<Exception>(() => api.JsApiPlaceOnOrder("openid-1", Guid.NewGuid().ToString("N"), "商品", "tag", 0));
        Assert.Equal("amount.total must be above 0", refused.Message);
    }

    [Fact]
    public void QueryFindsThePlacedOrderAndCloseClosesIt()
    {
        var api = PayApi(CertManager(standIn.Host));
        string tradeNo = Guid.NewGuid().ToString("N");
        api.JsApiPlaceOnOrder("openid-2", tradeNo, "商品", "attach-2", 1999);

        var byTradeNo = api.QueryOrderTrade(tradeNo);
        var byTransaction = api.QueryOrderTransAction(byTradeNo.TransactionId!);

        foreach (var order in new[] { byTradeNo, byTransaction })
        {
            Assert.Equal(tradeNo, order.OutTradeNo);
            Assert.Equal(byTradeNo.TransactionId, order.TransactionId);
            Assert.Equal("attach-2", order.Attach);
            Assert.Equal("openid-2", order.Payer?.Openid);
            Assert.Equal(WxTradeType.JSAPI, order.TradeType);
            Assert.Equal(WxTradeState.NOTPAY, order.TradeState);
        }
        Assert.True(api.CloseOrderTrade(tradeNo));
        Assert.Equal(WxTradeState.CLOSED, api.QueryOrderTrade(tradeNo).TradeState);
    }

    [Fact]
    public void AReplyThatDoesNotVerifyIsRefused()
    {
        // A separate cache file is used only to learn the real platform serial, so that `cache`
        // stays free for the forged content.
        string serial = new WxApiCertManager(MchId, Serial, MerchantP12, ApiV3Key, cache + ".real", standIn.Host).Collecter!.Certificates[0].SerialNumber;
        // Pairs the real serial with the merchant's certificate, so the lookup finds a key but
        // replies signed with the platform key don't verify under it.
        var forged = new WxApiCertificatesCollecter { Certificates = [new WxApiCertificates { SerialNumber = serial, PublicKey = MerchantPem }] };
        File.WriteAllText(cache, JsonSerializer.Serialize(forged));

        var api = PayApi(CertManager(DeadHost()));

        Assert.Equal("RSA验证不通过！", Assert.Throws<Exception>(() => api.JsApiPlaceOnOrder("openid-3", Guid.NewGuid().ToString("N"), "商品", "tag", 100)).Message);
    }

    [Fact]
    public void TheGivenProxyIsUsed()
    {
        // No certificate manager, and a proxy on a port where nothing listens, so the call is only
        // expected to fail.
        var api = PayApi(null, new WebProxy("http://" + DeadHost()));

        Assert.ThrowsAny<Exception>(() => api.AppPlaceOnOrder(Guid.NewGuid().ToString("N"), "商品", "tag", 100));
    }
}
