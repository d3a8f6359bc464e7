using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace RalroNia {
    /// <summary>
    /// 微信用户接口
    /// </summary>
    public class WxUserApi : IDisposable
    {
        /// <summary>
        /// 获取登录URl
        /// </summary>
        public static string GetLoginRedirectUrl(string appid, string redirect_uri, string code, string scope, string state) {
            // Only redirect_uri is URL-encoded. appid, response type, scope and state are inserted
            // as given. The #wechat_redirect fragment ends the URL.
            return $"https://open.weixin.qq.com/connect/qrconnect?appid={appid}&redirect_uri={HttpUtility.UrlEncode(redirect_uri)}&response_type={code}&scope={scope}&state={state}#wechat_redirect";
        }
        /// <summary>
        /// 获取登录的JS脚本
        /// </summary>
        public static string GetLoginScriptString(string containerid, string appid, string scope, string redirecturi, string state = "", string style = "", string href = "", string selfredirect = "true") {
            // $$ makes {{ }} the interpolation, so single braces stay literal JavaScript.
            // selfredirect is unquoted and must be the text true or false. The other values sit
            // inside single quotes, so a quote in them ends the string.
            return
             $$"""
            <script>
            var obj = new WxLogin({
            self_redirect:{{selfredirect}},
            id: '{{containerid}}', 
            appid: '{{appid}}',
            scope: '{{scope}}', 
            redirect_uri: '{{HttpUtility.UrlEncode(redirecturi)}}',
            state: '{{state}}',
            style: '{{style}}',
            href: '{{href}}'
            });
            </script>

            """;
        }

        /// <summary>
        /// One HttpClient per instance, released in Dispose.
        /// </summary>
        public WxUserApi(string wxAppid, string wxSecret, string host = "api.weixin.qq.com")
        {
            client = new HttpClient(new Handler { InnerHandler = new HttpClientHandler() });
            WxAppid = wxAppid;
            WxSecret = wxSecret;
            ApiHost = host;
        }
        /// <summary>
        /// AccessTokne
        /// </summary>
        public WxAccessToken? AccessToken { get; private set; }
        /// <summary>
        /// Access Token 更新时间
        /// </summary>
        public DateTime UpdateAccessTokenTime { get; private set; }
        /// <summary>
        /// Reuses the cached token of the same code until 10 seconds before it expires. With
        /// expires_in 7200 it is renewed after 7190 seconds. A new code gets its own token. On the
        /// first call UpdateAccessTokenTime is the default value, so the age is huge. The null
        /// token check then forces a fetch.
        /// </summary>
        public async Task UpdateAccessToken(string code) {
            var ts = DateTime.Now - UpdateAccessTokenTime;
            if (AccessToken != null && code == accessTokenCode && !string.IsNullOrWhiteSpace(AccessToken.AccessToken) && (ts.TotalSeconds < (AccessToken.Expires - 10)))
            {
                return;//如果AccessToken没有过期，则不需要更新
            }
            if (AccessToken != null && code == accessTokenCode)
            {
                // Once a token of this code exists, later renewals go through refresh. The code is
                // used only if no refresh token came back.
                AccessToken = await RefreshWxToken(AccessToken.RefreshToken ?? code);
            }
            else
            {
                AccessToken = await GetWxToken(code);
            }
            // The time and code are stamped only after a successful fetch. A thrown error leaves
            // the old token, code and time in place.
            accessTokenCode = code;
            UpdateAccessTokenTime = DateTime.Now;
        }
        /// <summary>
        /// 获取个人信息
        /// </summary>
        /// <param name="code">微信授权code</param>
        public async Task<WxUserInfo> GetWxUserInfo(string code) {
            await UpdateAccessToken(code);
            // UpdateAccessToken either throws or leaves AccessToken set, so it is non-null here.
            var uri = $"https://{this.ApiHost}/sns/userinfo?access_token={AccessToken!.AccessToken}&openid={AccessToken.OpenId}&lang=zh_CN";
            var rsps = await client.GetStringAsync(new Uri(uri));
            var ui = System.Text.Json.JsonSerializer.Deserialize<WxUserInfo>(rsps)!;
            if (ui.ErrCode != 0)
            {
                throw new Exception(ui.ErrMessage + "-tk-" + AccessToken.AccessToken + "-op-" + AccessToken.OpenId + "-res-" + rsps);
            }
            return ui;
        }
        /// <summary>
        /// 获取会话
        /// </summary>
        /// <param name="wxcode">微信返回的Code</param>
        public async Task<WxAppSessionResult> GetWxSession(string wxcode) {
            var uri =
                $"https://{this.ApiHost}/sns/jscode2session?appid={WxAppid}&secret={WxSecret}&js_code={wxcode}&grant_type=authorization_code";
            // The app secret travels in the query string of this request.
            var rsps = await client.GetStringAsync(uri);
            var data = System.Text.Json.JsonSerializer.Deserialize<WxAppSessionResult>(rsps)!;
            if (data.ErrCode != 0)
            {
                throw new Exception("获取session失败:" + data.ErrMessage + "-res-" + rsps);
            }
            return data;
        }
        /// <summary>
        /// 获取微信token
        /// </summary>
        /// <param name="wxcode">Code</param>
        public async Task<WxAccessToken> GetWxToken(string wxcode) {
            var uri =
                $"https://{this.ApiHost}/sns/oauth2/access_token?appid={WxAppid}&secret={WxSecret}&code={wxcode}&grant_type=authorization_code";
            // Exchanges a one-time OAuth code. A code used once fails on reuse with a nonzero
            // errcode.
            var rsps = await client.GetStringAsync(uri);
            var data = System.Text.Json.JsonSerializer.Deserialize<WxAccessToken>(rsps)!;
            if (data.ErrCode != 0)
            {
                throw new Exception("获取token失败:" + data.ErrMessage + "-res-" + rsps);
            }
            return data;
        }
        /// <summary>
        /// 刷新Token
        /// </summary>
        /// <param name="token">token</param>
        public async Task<WxAccessToken> RefreshWxToken(string token) {
            var uri =
                $"https://{this.ApiHost}/sns/oauth2/refresh_token?appid={WxAppid}&grant_type=refresh_token&refresh_token={token}";
            // Refresh needs no secret, only the appid and the refresh token.
            var rsps = await client.GetStringAsync(uri);
            var data = System.Text.Json.JsonSerializer.Deserialize<WxAccessToken>(rsps)!;
            if (data.ErrCode != 0)
            {
                throw new Exception("刷新token失败:" + data.ErrMessage + "-res-" + rsps);
            }
            return data;
        }
        /// <summary>
        /// 检查token
        /// </summary>
        public async Task<bool?> ChackAccessToken(string token, string openid) {
            var uri = $"https://{this.ApiHost}/sns/auth?access_token={token}&openid={openid}";
            var rsps = await client.GetStringAsync(uri);
            var data = System.Text.Json.JsonSerializer.Deserialize<WxResult>(rsps);
            // True only for errcode 0. An unparsable or empty reply gives null data and so false.
            return data?.ErrCode == WxResultType.SUCCESS;
        }
        /// <summary>
        /// 重绘一下基础类
        /// </summary>
        sealed class Handler : DelegatingHandler {
            /// <summary>
            /// UA
            /// </summary>
            public string UserAgent { get; set; } = @"Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/80.0.3987.87 Safari/537.36 SE 2.X MetaSr 1.0";
            public string Accept { get; set; } = "application/json";

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
                request.Headers.Add("User-Agent", this.UserAgent);
                request.Headers.Add("Accept", this.Accept);
                request.Headers.Add("accept-language", "zh-CN");
                return base.SendAsync(request, cancellationToken);

            }
        }
        /// <summary>
        /// Fixed at construction and used to build every request URL.
        /// </summary>
        public readonly string WxAppid, WxSecret, ApiHost;
        private readonly HttpClient client;
        /// <summary>
        /// The authorization code the cached AccessToken was fetched for.
        /// </summary>
        private string? accessTokenCode;
        /// <summary>
        /// Disposes the shared HttpClient. The instance must not be used afterwards.
        /// </summary>
        public void Dispose() {
            GC.SuppressFinalize(this);
            client.Dispose();
        }
    }
}
