// Stand-in for the WeChat Pay API v3 host and (SnsApi.cs) the WeChat API host, for the library's
// tests and example only: it is not the real service. One HTTPS server on localhost, written from
// what the library sends and reads. Orders are kept in memory and stay unpaid.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace WxServer;

/// <summary>
/// Builds one ASP.NET Core app that listens on loopback over HTTPS with the PEM certificate and key
/// named in configuration. It registers PayApi's /v3 middleware and routes, then SnsApi's routes,
/// and starts the app without blocking, so callers read app.Urls and dispose the app themselves.
/// </summary>
public static class StandIn
{
    /// <summary>
    /// Starts the server with appsettings.json and the given overrides (--Port=0 takes a free port).
    /// </summary>
    public static WebApplication Start(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var conf = builder.Configuration;
        string FilePath(string key) => Path.Combine(AppContext.BaseDirectory, conf[key]!);
        var tls = X509Certificate2.CreateFromPemFile(FilePath("TlsCertificate"), FilePath("TlsKey"));
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, conf.GetValue<int>("Port"), l => l.UseHttps(tls)));
        var app = builder.Build();
        new PayApi(conf, FilePath("MerchantCertificate")).Map(app);
        new SnsApi(conf).Map(app);
        app.Start();
        return app;
    }
}

/// <summary>
/// /v3/: checks each request's merchant signature and signs each reply with its own platform key.
/// </summary>
sealed class PayApi
{
    sealed class Order
    {
        public required string OutTradeNo, TransactionId, TradeType;
        public string? Description, Attach, Openid;
        public int Total;
        public string State = "NOTPAY";
    }

    const string Scheme = "WECHATPAY2-SHA256-RSA2048 ";
    readonly string mchid, appid, apiV3Key;
    readonly X509Certificate2 merchant, platform;
    readonly RSA platformKey = RSA.Create(2048);
    readonly ConcurrentDictionary<string, Order> orders = new();

    /// <summary>12 random characters, as the nonces are.</summary>
    static string Nonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(6));

    public PayApi(IConfiguration conf, string merchantPath)
    {
        mchid = conf["MchId"]!;
        appid = conf["AppId"]!;
        apiV3Key = conf["ApiV3Key"]!;
        merchant = X509CertificateLoader.LoadPkcs12FromFile(merchantPath, mchid);
        // The platform certificate here is self-signed and made with a fresh key on every start,
        // whereas the real platform certificates are issued by a certificate authority.
        platform = new CertificateRequest("CN=Stand-in platform", platformKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    }

    public void Map(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            if (!ctx.Request.Path.StartsWithSegments("/v3"))
            {
                await next();
                return;
            }
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            ctx.Items["body"] = body;
            string? refusal = Refusal(ctx, body);
            if (refusal != null)
                await Error(ctx, 401, refusal).ExecuteAsync(ctx);
            else
                await next();
        });
        app.MapGet("/v3/certificates", Certificates);
        foreach (var type in new[] { "jsapi", "app", "native" })
            app.MapPost($"/v3/pay/transactions/{type}", (HttpContext ctx) => PlaceOrder(ctx, type.ToUpperInvariant()));
        app.MapGet("/v3/pay/transactions/id/{id}", (HttpContext ctx, string id) =>
            Query(ctx, orders.Values.FirstOrDefault(o => o.TransactionId == id)));
        app.MapGet("/v3/pay/transactions/out-trade-no/{no}", (HttpContext ctx, string no) =>
            Query(ctx, orders.GetValueOrDefault(no)));
        app.MapPost("/v3/pay/transactions/out-trade-no/{no}/close", (HttpContext ctx, string no) =>
        {
            if (Body(ctx) is not { } body || (string?)body["mchid"] != mchid)
                return Error(ctx, 400, "mchid missing or not this merchant's");
            if (!orders.TryGetValue(no, out var order))
                return Error(ctx, 404, "order not found");
            order.State = "CLOSED";
            return Reply(ctx, 204, null);
        });
    }

    /// <summary>Why the Authorization header is refused, or null when it holds.</summary>
    string? Refusal(HttpContext ctx, string body)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith(Scheme))
            return "Authorization missing or not " + Scheme.Trim();
        var fields = Regex.Matches(auth[Scheme.Length..], "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        foreach (var name in new[] { "mchid", "nonce_str", "timestamp", "serial_no", "signature" })
            if (!fields.ContainsKey(name))
                return "Authorization lacks " + name;
        if (fields["mchid"] != mchid)
            return "mchid is not this merchant's";
        if (!fields["serial_no"].Equals(merchant.SerialNumber, StringComparison.OrdinalIgnoreCase))
            return "serial_no is not the merchant certificate's";
        string target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
        byte[] text = Encoding.UTF8.GetBytes($"{ctx.Request.Method}\n{target}\n{fields["timestamp"]}\n{fields["nonce_str"]}\n{body}\n");
        using var key = merchant.GetRSAPublicKey()!;
        try
        {
            return key.VerifyData(text, Convert.FromBase64String(fields["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? null : "signature does not verify";
        }
        catch (FormatException)
        {
            return "signature is not Base64";
        }
    }

    /// <summary>A JSON reply (empty for null) with the platform's signature headers.</summary>
    IResult Reply(HttpContext ctx, int status, object? body)
    {
        string json = body == null ? "" : JsonSerializer.Serialize(body);
        string timestamp = $"{DateTimeOffset.Now.ToUnixTimeSeconds()}", nonce = Nonce();
        byte[] text = Encoding.UTF8.GetBytes($"{timestamp}\n{nonce}\n{json}\n");
        var headers = ctx.Response.Headers;
        headers["Wechatpay-Timestamp"] = timestamp;
        headers["Wechatpay-Nonce"] = nonce;
        headers["Wechatpay-Serial"] = platform.SerialNumber;
        headers["Wechatpay-Signature"] = Convert.ToBase64String(platformKey.SignData(text, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return Results.Text(json, "application/json", Encoding.UTF8, status);
    }

    /// <summary>
    /// Errors come back here as errcode and errmsg fields, whereas the real APIv3 host answers
    /// errors with code and message fields.
    /// </summary>
    IResult Error(HttpContext ctx, int status, string message) => Reply(ctx, status, new { errcode = status, errmsg = message });

    /// <summary>The platform certificate, encrypted with AES-256-GCM under the APIv3 key.</summary>
    IResult Certificates(HttpContext ctx)
    {
        string nonce = Nonce();
        byte[] pem = Encoding.UTF8.GetBytes(platform.ExportCertificatePem()), cipher = new byte[pem.Length], tag = new byte[16];
        using (var aes = new AesGcm(Encoding.UTF8.GetBytes(apiV3Key), tag.Length))
            aes.Encrypt(Encoding.UTF8.GetBytes(nonce), pem, cipher, tag, "certificate"u8);
        return Reply(ctx, 200, new
        {
            data = new[]
            {
                new
                {
                    serial_no = platform.SerialNumber,
                    effective_time = platform.NotBefore.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                    expire_time = platform.NotAfter.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                    encrypt_certificate = new { algorithm = "AEAD_AES_256_GCM", nonce, associated_data = "certificate", ciphertext = Convert.ToBase64String([.. cipher, .. tag]) }
                }
            }
        });
    }

    /// <summary>The request body as a JSON object, or null when it is not one.</summary>
    static JsonObject? Body(HttpContext ctx)
    {
        try
        {
            return JsonNode.Parse((string)ctx.Items["body"]!) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    IResult PlaceOrder(HttpContext ctx, string tradeType)
    {
        if (Body(ctx) is not { } body)
            return Error(ctx, 400, "body is not a JSON object");
        if ((string?)body["mchid"] != mchid)
            return Error(ctx, 400, "mchid missing or not this merchant's");
        if ((string?)body["appid"] != appid)
            return Error(ctx, 400, "appid missing or not this merchant's");
        int total = (int?)body["amount"]?["total"] ?? 0;
        if (total <= 0)
            return Error(ctx, 400, "amount.total must be above 0");
        string? outTradeNo = (string?)body["out_trade_no"];
        if (string.IsNullOrEmpty(outTradeNo))
            return Error(ctx, 400, "out_trade_no missing");
        if (body["time_expire"] != null && !DateTimeOffset.TryParseExact((string?)body["time_expire"], ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"], CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return Error(ctx, 400, "time_expire is not RFC 3339");
        var order = new Order
        {
            OutTradeNo = outTradeNo,
            TransactionId = "4200" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
            TradeType = tradeType,
            Description = (string?)body["description"],
            Attach = (string?)body["attach"],
            Openid = (string?)body["payer"]?["openid"],
            Total = total,
        };
        if (!orders.TryAdd(outTradeNo, order))
            return Error(ctx, 400, "out_trade_no already used");
        string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return tradeType == "NATIVE" ? Reply(ctx, 200, new { code_url = "weixin://wxpay/bizpayurl?pr=" + id }) : Reply(ctx, 200, new { prepay_id = "wx" + id });
    }

    IResult Query(HttpContext ctx, Order? order)
    {
        if (ctx.Request.Query["mchid"] != mchid)
            return Error(ctx, 400, "mchid is not this merchant's");
        if (order == null)
            return Error(ctx, 404, "order not found");
        return Reply(ctx, 200, new
        {
            appid,
            mchid,
            out_trade_no = order.OutTradeNo,
            transaction_id = order.TransactionId,
            trade_type = order.TradeType,
            trade_state = order.State,
            attach = order.Attach,
            payer = new { openid = order.Openid },
            amount = new { total = order.Total, currency = "CNY" },
        });
    }
}
