using static RalroNia.Tests.StandInFixture;

namespace RalroNia.Tests;

public class UserApiTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    const string Secret = "0123456789abcdef0123456789abcdef";

    WxUserApi UserApi() => new(AppId, Secret, standIn.Host);

    static string Code() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task SessionOfACodeAndABadCode()
    {
        using var api = UserApi();

        var session = await api.GetWxSession("js-code-1");

        Assert.Equal(session.Openid, (await api.GetWxSession("js-code-1")).Openid);
        Assert.NotEmpty(session.SessionKey);
        // An empty code gets errcode 1002, which surfaces as an Exception whose message starts
        // with the library's prefix.
        var bad = await Assert.ThrowsAsync<Exception>(() => api.GetWxSession(""));
        Assert.StartsWith("获取session失败:", bad.Message);
    }

    [Fact]
    public async Task UserInfoReusesTheTokenOfItsCodeAndANewCodeGetsItsOwn()
    {
        using var api = UserApi();
        string code = Code();

        var user = await api.GetWxUserInfo(code);

        Assert.Equal(api.AccessToken!.OpenId, user.OpenId);
        // The code has already been spent, so this second call only succeeds if the library reuses
        // the access token it holds for that code.
        Assert.Equal(user.NickName, (await api.GetWxUserInfo(code)).NickName);
        // A new code hashes to a different openid, so the user it fetches is a different one.
        Assert.NotEqual(user.OpenId, (await api.GetWxUserInfo(Code())).OpenId);
    }

    [Fact]
    public async Task AUsedCodeFailsAndARefreshedTokenIsLive()
    {
        using var api = UserApi();
        string code = Code();
        var token = await api.GetWxToken(code);

        Assert.StartsWith("获取token失败:", (await Assert.ThrowsAsync<Exception>(() => api.GetWxToken(code))).Message);
        var refreshed = await api.RefreshWxToken(token.RefreshToken!);

        Assert.NotEqual(token.AccessToken, refreshed.AccessToken);
        Assert.Equal(token.OpenId, refreshed.OpenId);
        Assert.True(await api.ChackAccessToken(refreshed.AccessToken!, refreshed.OpenId!));
        Assert.False(await api.ChackAccessToken("made-up-token", refreshed.OpenId!));
    }

    [Fact]
    public void LoginUrlEncodesTheRedirectAloneAndTheScriptHoldsEachValue()
    {
        // Only redirect_uri is percent-encoded, with lowercase hex, while state "s/1" goes in as
        // it is.
        Assert.Equal("https://open.weixin.qq.com/connect/qrconnect?appid=wxA&redirect_uri=https%3a%2f%2fb.test%2fcb%3fx%3d1&response_type=code&scope=snsapi_login&state=s/1#wechat_redirect",
            WxUserApi.GetLoginRedirectUrl("wxA", "https://b.test/cb?x=1", "code", "snsapi_login", "s/1"));

        string script = WxUserApi.GetLoginScriptString("box", "wxA", "snsapi_login", "https://b.test/cb", "s1", "black", "https://b.test/a.css", "false");

        // Each value appears in the script quoted as given, except redirect_uri, which is encoded,
        // and self_redirect, which is written bare.
        foreach (var part in new[] { "self_redirect:false,", "id: 'box'", "appid: 'wxA'", "scope: 'snsapi_login'", "redirect_uri: 'https%3a%2f%2fb.test%2fcb'", "state: 's1'", "style: 'black'", "href: 'https://b.test/a.css'" })
            Assert.Contains(part, script);
    }
}
