// Stand-in for the WeChat API host's /sns/ sign-in calls, for the library's tests and example only:
// it is not the real service. Written from WxUserApi's calls and what it reads; errors come with
// status 200 and an errcode in the body.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace WxServer;

sealed class SnsApi(IConfiguration conf)
{
    readonly string appid = conf["AppId"]!, secret = conf["Secret"]!;
    readonly ConcurrentDictionary<string, bool> usedCodes = new();
    /// <summary>The openid each live access token or refresh token belongs to.</summary>
    readonly ConcurrentDictionary<string, string> accessTokens = new(), refreshTokens = new();
    /// <summary>What is kept of each user, by openid.</summary>
    readonly ConcurrentDictionary<string, object> users = new();

    /// <summary>The same code always gives the same openid.</summary>
    static string OpenId(string code) => "o" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)))[..27];

    static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    static IResult Error(int errcode, string errmsg) => Results.Json(new { errcode, errmsg });

    public void Map(WebApplication app)
    {
        app.MapGet("/sns/jscode2session", (string? appid, string? secret, string? js_code, string? grant_type) =>
            appid != this.appid || secret != this.secret ? Error(1001, "invalid appid or secret")
            : grant_type != "authorization_code" || string.IsNullOrEmpty(js_code) ? Error(1002, "invalid code")
            : Results.Json(new { openid = OpenId(js_code), session_key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) }));
        app.MapGet("/sns/oauth2/access_token", (string? appid, string? secret, string? code, string? grant_type) =>
            appid != this.appid || secret != this.secret ? Error(1001, "invalid appid or secret")
            : grant_type != "authorization_code" || string.IsNullOrEmpty(code) || !usedCodes.TryAdd(code, true) ? Error(1002, "invalid code or code already used")
            : NewToken(OpenId(code), NewKey()));
        app.MapGet("/sns/oauth2/refresh_token", (string? appid, string? grant_type, string? refresh_token) =>
            appid != this.appid ? Error(1001, "invalid appid")
            : grant_type != "refresh_token" || refresh_token == null || !refreshTokens.TryGetValue(refresh_token, out var openid) ? Error(1003, "invalid refresh_token")
            : NewToken(openid, refresh_token));
        app.MapGet("/sns/userinfo", (string? access_token, string? openid) =>
            Live(access_token, openid) ? Results.Json(users[openid!]) : Error(1004, "invalid access_token"));
        app.MapGet("/sns/auth", (string? access_token, string? openid) =>
            Live(access_token, openid) ? Error(0, "ok") : Error(1004, "invalid access_token"));
    }

    IResult NewToken(string openid, string refreshToken)
    {
        string token = NewKey();
        accessTokens[token] = openid;
        refreshTokens[refreshToken] = openid;
        users.TryAdd(openid, new { openid, nickname = "user-" + openid[^6..], sex = 0, province = "", city = "", country = "CN", headimgurl = "", privilege = Array.Empty<string>() });
        return Results.Json(new { access_token = token, expires_in = 7200, refresh_token = refreshToken, openid, scope = "snsapi_userinfo" });
    }

    bool Live(string? token, string? openid) => token != null && accessTokens.TryGetValue(token, out var owner) && owner == openid;
}
