using System.Text.Json.Serialization;

namespace RalroNia {
    /// <summary>
    /// 小程序JSCODE会话对象
    /// </summary>
    public class WxAppSessionResult : WxResponseError
    {
        /// <summary>
        /// openid
        /// </summary>
        [JsonPropertyName("openid")]
        public string Openid { get; set; } = string.Empty;
        /// <summary>
        /// 会话密钥
        /// </summary>
        [JsonPropertyName("session_key")]
        public string SessionKey { get; set; } = string.Empty;
        /// <summary>
        /// 用户唯一标识，只有在用户绑定开放平台帐号后才会返回。详见 获取用户个人信息(UnionID机制)。
        /// </summary>
        [JsonPropertyName("unionid")]
        public string? Unionid { get; set; }
    }

    /// <summary>
    /// Int码申请的公众账号信息总览页面下的access_token;
    /// 通过oauth获取access_token,签名验证
    /// </summary>
    public class WxAccessToken : WxResponseError
    {
        /// <summary>
        /// 公众号的全局唯一票据
        /// </summary>
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }
        /// <summary>
        /// 失效时间
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int Expires { get; set; }
        /// <summary>
        /// 刷新令牌
        /// </summary>
        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        /// <summary>
        /// opid
        /// </summary>
        [JsonPropertyName("openid")]
        public string? OpenId { get; set; }

        /// <summary>
        /// 作用域
        /// </summary>
        [JsonPropertyName("scope")]
        public string? Scope { get; set; }
        /// <summary>
        /// Present only when the user is bound to an open-platform account, so it may be null.
        /// </summary>
        [JsonPropertyName("unionid")]
        public string? UnionId { get; set; }

    }

    /// <summary>
    /// 个人信息
    /// </summary>
    public class WxUserInfo : WxResponseError
    {
        /// <summary>
        /// 普通用户的标识，对当前开发者帐号唯一
        /// </summary>
        [JsonPropertyName("openid")]
        public string? OpenId { get; set; }

        /// <summary>
        /// 普通用户昵称
        /// </summary>
        [JsonPropertyName("nickname")]
        public string? NickName { get; set; }
        /// <summary>
        /// 普通用户性别，1为男性，2为女性
        /// </summary>
        [JsonPropertyName("sex")]
        public int Sex { get; set; }
        /// <summary>
        /// 普通用户个人资料填写的省份
        /// </summary>
        [JsonPropertyName("province")]
        public string? Province { get; set; }
        /// <summary>
        /// 普通用户个人资料填写的城市
        /// </summary>
        [JsonPropertyName("city")]
        public string? City { get; set; }
        /// <summary>
        /// 国家，如中国为CN
        /// </summary>
        [JsonPropertyName("country")]
        public string? Country { get; set; }
        /// <summary>
        /// 用户头像，最后一个数值代表正方形头像大小（有0、46、64、96、132数值可选，0代表640*640正方形头像），
        /// 用户没有头像时该项为空。
        /// 若用户更换头像，原有头像URL将失效。
        /// </summary>
        [JsonPropertyName("headimgurl")]
        public string? Icon { get; set; }
        /// <summary>
        /// 用户权限，JSON数组格式，如微信沃卡用户为（chinaunicom）
        /// </summary>
        [JsonPropertyName("privilege")]
        public string[]? Privilege { get; set; }
        /// <summary>
        /// 用户统一标识。针对一个微信开放平台帐号下的应用，同一用户的unionid是唯一的。
        /// </summary>
        [JsonPropertyName("unionid")]
        public string? UnionId { get; set; }
    }
}
