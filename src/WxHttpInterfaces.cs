using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
namespace RalroNia
{
    /// <summary>
    /// 请求Http
    /// </summary>
    public interface IWxHttpRequest
    {
        /// <summary>
        /// 用户代理
        /// </summary>
        string UserAgent { get; }
        /// <summary>
        /// 接受
        /// </summary>
        string Accept { get; }
        /// <summary>
        /// 请求内容
        /// </summary>
        string BodyContent { get; }
        /// <summary>
        /// 微信API证书路径
        /// </summary>
        string WxApiClinetCertPath { get; }
        /// <summary>
        /// 商户ID
        /// </summary>
        string MerchantId { get; }
        /// <summary>
        /// 证书序列号
        /// </summary>
        string SerialNo { get; }
        /// <summary>
        /// 代理
        /// </summary>
        IWebProxy? Proxy { get; }
    }
    /// <summary>
    /// 请求响应的结果
    /// </summary>
    public interface IWxHttpResponse
    {
        /// <summary>
        /// 是否接口请求成功
        /// </summary>
        bool IsSuccess { get; }
        /// <summary>
        /// The raw HTTP response, for headers such as the signature fields RSAVerifyOk checks.
        /// </summary>
        HttpResponseMessage Response { get; }
        /// <summary>
        /// 返回JSON数据
        /// </summary>
        string JsonResult { get; }
        /// <summary>
        /// 返回的Json数据转换成对象
        /// </summary>
        WxResponse JsonReadAsResponse<WxResponse>() where WxResponse : IWxResponseError;
        /// <summary>
        /// RSA验证
        /// </summary>
        bool RSAVerifyOk(WxApiCertManager manager);
    }
    /// <summary>
    /// API返回默认值
    /// </summary>
    public interface IWxResponseError
    {
        /// <summary>
        /// 微信API返回结果的Code
        /// </summary>
        int ErrCode { get; set; }
        /// <summary>
        /// 微信API返回结果的说明
        /// </summary>
        string ErrMessage { get; set; }
    }
}
