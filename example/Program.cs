// A short example of the library as a back end uses it, run against the stand-in server
// (stubs/WxServer): host localhost:5443 unless one is given as the only argument.
using RalroNia;

string host = args.Length > 0 ? args[0] : "localhost:5443";
const string mchid = "1900000001", serial = "5157F09EFDC096DE15EBE81A47057A7232F1B8E1", appid = "wx0000000000000001";
const string apiV3Key = "0123456789abcdefghijABCDEFGHIJ01", secret = "0123456789abcdef0123456789abcdef";
// The merchant's API certificate with its private key; its password is the merchant id.
string keyPath = Path.Combine(AppContext.BaseDirectory, "merchant.p12");

var certManager = new WxApiCertManager(mchid, serial, keyPath, apiV3Key, Path.Combine(Path.GetTempPath(), "wx-platform-certs.json"), host);
var pay = new WxPayApi(mchid, serial, keyPath, appid, "https://localhost/notify", certManager, apihost: host);

Console.WriteLine("Native code_url: " + pay.NativePlaceOnOrder(DateTime.Now.Ticks, "Native商品", "example", 100));
string tradeNo = $"E{DateTime.Now:yyyyMMddHHmmssfff}";
string prepayId = pay.JsApiPlaceOnOrder("openid-example", tradeNo, "JSAPI商品", "example", 1999);
Console.WriteLine("JSAPI prepay_id: " + prepayId);
var order = pay.QueryOrderTrade(tradeNo);
Console.WriteLine($"query: out_trade_no={order.OutTradeNo} transaction_id={order.TransactionId} {order.TradeType} {order.TradeState}");
Console.WriteLine("closed: " + pay.CloseOrderTrade(tradeNo));
var sign = WxPayApi.GetApiPaySign(tradeNo, appid, prepayId, keyPath, mchid);
Console.WriteLine($"pay sign: timestamp={sign.TimeStamp} nonce={sign.Nonce} sign={sign.Sign}");

using var user = new WxUserApi(appid, secret, host);
var session = await user.GetWxSession("example-js-code");
Console.WriteLine($"session: openid={session.Openid} session_key={session.SessionKey}");
