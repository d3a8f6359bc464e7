/*
 * Holds one WeChat Pay reply, its HttpResponseMessage and body text, and offers status, header,
 * JSON and signature checks on it. RSAVerifyOk reads the Wechatpay-* headers and asks
 * WxApiCertManager for the public key that matches the serial header, which may refresh
 * certificates over the network. It then hands the signed text to WxHttpHandler.RSAVerifyData.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace RalroNia
{
    /// <summary>
    /// IsSuccess counts only 200, 202 and 204 as success. Any other status, including other 2xx
    /// codes, gives false, and so does a missing Response.
    /// </summary>
    public class WxHttpResponse : IWxHttpResponse
    {
        /// <summary>
        /// 本次请求是否返回成功
        /// </summary>
        public bool IsSuccess => Response?.StatusCode == System.Net.HttpStatusCode.OK || Response?.StatusCode == System.Net.HttpStatusCode.Accepted || Response?.StatusCode == System.Net.HttpStatusCode.NoContent;
        /// <summary>
        /// 来自微信的响应内容
        /// </summary>
        public System.Net.Http.HttpResponseMessage? Response { get; set; }
        /// <summary>
        /// 微信请求JSON结果
        /// </summary>
        public string? JsonResult { get; set; }

        /// <summary>
        /// 微信客户端请求相应头中时间戳
        /// </summary>
        public string? WxTimeStamp => Header("Wechatpay-Timestamp");
        /// <summary>
        /// 微信客户端请求相应头中验签字符串
        /// </summary>
        public string? WxNonce => Header("Wechatpay-Nonce");
        /// <summary>
        /// 微信客户端请求相应头中验签串
        /// </summary>
        public string? WxSignature => Header("Wechatpay-Signature");
        /// <summary>
        /// 微信客户端请求相应头中微信平台序号
        /// </summary>
        public string? WxSerial => Header("Wechatpay-Serial");

        /// <summary>
        /// 响应头中第一个非空值，没有该响应头时为null
        /// </summary>
        private string? Header(string name) => Response != null && Response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault(x => !string.IsNullOrEmpty(x)) : null;

        /// <summary>
        /// 序列化当前微信响应数据为指定类型
        /// </summary>
        /// <typeparam name="WxResponse">自定义序列化类型</typeparam>
        /// <returns>已进行序列化的Json序列化值</returns>
        /// <exception cref="InvalidOperationException">当响应值为空，或序列化到To.Null时抛出异常</exception>
        /// <exception cref="ArgumentNullException">传值为空时抛出,对于已知的使用,不应该抛出此异常</exception>
        /// <exception cref="ArgumentException">传入的json包含其他对象,会在这个对象的属性中抛出此异常,对于已知的使用,不应该抛出此异常</exception>
        /// <exception cref="JsonException">当JsonResult中定义的值的格式和目标类型中不同,会在属性转换中抛出的</exception>
        public WxResponse? JsonReadAsResponse<WxResponse>() where WxResponse : IWxResponseError
        {
            // A null JsonResult is replaced by an empty string, which JsonSerializer rejects with
            // a JsonException instead of returning null.
            return JsonSerializer.Deserialize<WxResponse>(JsonResult ?? "");
        }

        /// <summary>
        /// 验证签名是否正确
        /// </summary>
        /// <param name="manager">微信API证书管理,用于读取平台公钥</param>
        /// <returns>签名是否正确</returns>
        /// <exception cref="NullReferenceException">相关值为空或没有公钥时抛出</exception>
        public bool RSAVerifyOk(WxApiCertManager manager)
        {
            if (Response == null)
            {
                throw new NullReferenceException("不能对空的请求验证！");
            }
            if (WxSerial == null)
            {
                throw new NullReferenceException("请求结果中不包含公钥ID");
            }
            if (WxSignature == null)
            {
                throw new NullReferenceException("请求结果中不包含应答签名");
            }
            // GetPublicKey may first refresh the cached certificates, and it throws when none
            // could be loaded. A null result means no certificate has this serial even after a
            // refresh.
            string? apipublickey = manager.GetPublicKey(WxSerial);
            if (apipublickey == null)
            {
                throw new NullReferenceException("无法获取到指定的公钥！");
            }

            // The signed text is timestamp, nonce and body, each followed by a newline. A missing
            // timestamp or nonce header adds an empty field rather than throwing, and a mismatch
            // returns false.
            return WxHttpHandler.RSAVerifyData(WxTimeStamp + "\n" + WxNonce + "\n" + JsonResult + "\n", WxSignature, apipublickey);
        }
    }
}
