/*
 * Builds WeChat Pay v3 order requests, sends them through the one WxHttpRequest made in the
 * constructor, and turns each reply into a prepay id, a code URL, an order record or a success
 * flag. Every instance call, when a certificate manager was supplied, checks the reply's RSA
 * signature and throws on failure; error replies also throw, except in the queries. The static
 * helpers work without an instance: one decrypts a payment notification with the APIv3 key, the
 * other signs the values a client needs to start a JSAPI or APP payment. The nested classes are
 * the request and reply shapes.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RalroNia {
    /// <summary>
    /// 微信支付接口
    /// </summary>
    public class WxPayApi
    {
        /// <summary>
        /// 微信支付完成后会请求的URL，在 下单时指定
        /// </summary>
        private readonly string notifyUrl;
        /// <summary>
        /// 微信支付公众号ID,在下单时指定
        /// </summary>
        private readonly string appid;

        private readonly string apiHost;
        /// <summary>
        /// 请求类
        /// </summary>
        private readonly WxHttpRequest wxRequest;

        /// <summary>
        /// 微信接口回调认证证书管理
        /// </summary>
        private readonly WxApiCertManager? certManager;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="notifyUrl">通知微信支付服务器的URL，必须是公网地址</param>
        /// <param name="certManager">apiV3 微信证书管理类，可以通过apiV3 接口获取</param>
        /// <param name="apihost">微信支付接口域名</param>
        public WxPayApi(string mchid,
            string serialCode,
            string keyPath,
            string appid,
            string notifyUrl,
            WxApiCertManager? certManager = null,
            System.Net.IWebProxy? proxy = null,
            string apihost = "api.mch.weixin.qq.com")
        {
            // The request object carries the merchant id, certificate serial number and key path;
            // MerchantId is read back below for the mchid body field and the query strings.
            this.wxRequest = new WxHttpRequest(proxy)
            {
                MerchantId = mchid,
                SerialNo = serialCode,
                WxApiClinetCertPath = keyPath,
                Proxy = proxy
            };
            this.notifyUrl = notifyUrl;
            this.appid = appid;
            // When this is null, the reply signature check is skipped in every method below.
            this.certManager = certManager;
            this.apiHost = apihost;
        }
        /// <summary>
        /// JSAPI下单
        /// </summary>
        public string JsApiPlaceOnOrder(string opid, string tradeid, string des, string tag, int price, int timeout = 30 * 1000) {
            // Description is cut to at most 63 characters; Math.Min keeps Substring in range, so a
            // 10-character text passes whole and a 100-character one keeps its first 63. A null
            // description throws here.
            var param = new WxJsApiPayParam()
            {
                AppId = this.appid,
                MchId = this.wxRequest.MerchantId,
                NotifyUrl = this.notifyUrl,
                OutTradeNo = tradeid,
                Attach = tag,
                Description = des.Substring(0, Math.Min(63, des.Length)),
                Amount = new WxPayParamAmount()
                {
                    Total = price,
                    Currency = "CNY",
                },
                Payer = new WxPayerParam() { Openid = opid },
            };
            // The timeout is passed through unchanged; the default is 30 * 1000.
            var response = this.wxRequest.WxPostJsonObject($"https://{this.apiHost}/v3/pay/transactions/jsapi", param, timeout);
            // The reply is parsed before the signature check, so a parse error surfaces before an
            // RSA failure would.
            var result =
                response.JsonReadAsResponse<WxJsApiPlaceOnOrderResult>();
            if (this.certManager != null && !response.RSAVerifyOk(this.certManager))
            {
                throw new Exception("RSA验证不通过！");
            }
            // All three conditions must hold: error code 0, a successful HTTP status and a
            // non-blank prepay id; any one failing falls through to the throw.
            if (result?.ErrCode == 0 && response.IsSuccess && !string.IsNullOrWhiteSpace(result.PrepayId))
            {
                return result.PrepayId;
            }
            // The reply's own error message is preferred; the fallback text with status, code and
            // raw JSON is used only when there is none.
            throw new Exception(result?.ErrMessage ?? $"未知错误:{response.IsSuccess},{result?.ErrCode},{response.JsonResult}");
        }
        /// <summary>
        /// APP下单
        /// </summary>
        public string AppPlaceOnOrder(string tradeid, string des, string tag, int price, int timeout = 30 * 1000) {
            // Same flow as the JSAPI order but with no payer, and the reply is read with the JSAPI
            // result type because both carry prepay_id.
            var param = new WxPayParams()
            {
                AppId = this.appid,
                MchId = this.wxRequest.MerchantId,
                NotifyUrl = this.notifyUrl,
                OutTradeNo = tradeid,
                Attach = tag,
                Description = des.Substring(0, Math.Min(63, des.Length)),
                Amount = new WxPayParamAmount()
                {
                    Total = price,
                    Currency = "CNY",
                },
            };
            var response = this.wxRequest.WxPostJsonObject($"https://{this.apiHost}/v3/pay/transactions/app", param, timeout);
            var result = response.JsonReadAsResponse<WxJsApiPlaceOnOrderResult>();
            if (this.certManager != null && !response.RSAVerifyOk(this.certManager))
            {
                throw new Exception("RSA验证不通过！");
            }
            if (result?.ErrCode == 0 && response.IsSuccess && !string.IsNullOrWhiteSpace(result.PrepayId))
            {
                return result.PrepayId;
            }
            throw new Exception(result?.ErrMessage ?? $"未知错误:{response.IsSuccess},{result?.ErrCode},{response.JsonResult}");
        }
        /// <summary>
        /// Native下单
        /// </summary>
        public string NativePlaceOnOrder(long tradeid, string des, string tag, int price, int timeout = 30 * 1000) {
            // The numeric trade id becomes its decimal string, attach is also cut to 63
            // characters, and the order expires at local now plus 10 minutes, written with the
            // local offset by RFC3339DateTimeConverter.
            var param = new WxPayParams()
            {
                AppId = this.appid,
                MchId = this.wxRequest.MerchantId,
                NotifyUrl = this.notifyUrl,
                OutTradeNo = $"{tradeid}",
                Attach = tag.Substring(0, Math.Min(63, tag.Length)),
                Description = des.Substring(0, Math.Min(63, des.Length)),
                Amount = new WxPayParamAmount()
                {
                    Total = price,
                    Currency = "CNY",
                },
                TimeExpire = DateTime.Now.AddMinutes(10),
            };
            var response = this.wxRequest.WxPostJsonObject($"https://{this.apiHost}/v3/pay/transactions/native", param, timeout);
            // A Native order answers with code_url rather than a prepay id.
            var result = response.JsonReadAsResponse<WxPlaceOnOrderResult>();
            if (this.certManager != null && !response.RSAVerifyOk(this.certManager))
            {
                throw new Exception("RSA验证不通过！");
            }
            if (result?.ErrCode == 0 && response.IsSuccess && !string.IsNullOrWhiteSpace(result.UrlCode))
            {
                return result.UrlCode;
            }
            // Unlike the other two order calls, this fallback text leaves out the error code.
            throw new Exception(result?.ErrMessage ?? $"未知错误:{response.IsSuccess},{response.JsonResult}");
        }
        /// <summary>
        /// 检查微信订单
        /// </summary>
        public WxQueryOrderResult QueryOrderTransAction(string transaction_id) {
            // Looks up by the WeChat transaction id, placed into the path as given; here the
            // signature is checked before parsing.
            var response = this.wxRequest.WxGetJson($"https://{this.apiHost}/v3/pay/transactions/id/{transaction_id}?mchid={this.wxRequest.MerchantId}");
            if (this.certManager != null && !response.RSAVerifyOk(this.certManager))
            {
                throw new Exception("RSA验证不通过！");
            }
            // The parsed result is returned without testing ErrCode or IsSuccess, so callers must
            // inspect it themselves.
            return response.JsonReadAsResponse<WxQueryOrderResult>();
        }
        /// <summary>
        /// 根据商家订单号查询微信订单信息
        /// </summary>
        public WxQueryOrderResult QueryOrderTrade(string out_trade_no)
        {
            var response = this.wxRequest.WxGetJson($"https://{this.apiHost}/v3/pay/transactions/out-trade-no/{out_trade_no}?mchid={this.wxRequest.MerchantId}");
            if (this.certManager != null && !response.RSAVerifyOk(this.certManager))
            {
                throw new Exception("RSA验证不通过！");
            }
            return response.JsonReadAsResponse<WxQueryOrderResult>();
        }
        /// <summary>
        /// 关闭订单
        /// </summary>
        public bool CloseOrderTrade(string out_trade_no)
        {
            // A POST with the merchant id as its body. Returns only whether the HTTP call succeeded
            // (204 on success). No reply body is parsed.
            var response = this.wxRequest.WxPostJsonObject($"https://{this.apiHost}/v3/pay/transactions/out-trade-no/{out_trade_no}/close", new { mchid = this.wxRequest.MerchantId });
            // The signature check runs even though the reply body is not used.
            if (this.certManager != null && !response.RSAVerifyOk(this.certManager))
            {
                throw new Exception("RSA验证不通过！");
            }
            return response.IsSuccess;
        }

        /// <summary>
        /// 请求支付后微信服务器发过来的通知内容,用该方法获取他的数据
        /// </summary>
        /// <param name="contentStr">通知的JSON字符串</param>
        /// <param name="key">APIv3密钥</param>
        /// <param name="notify">解析出的通知参数</param>
        /// <exception cref="NullReferenceException">通知数据不完整时抛出</exception>
        public static WxPayOrderMessage GetTransActionMessageFromContent(string contentStr, string key, out WxNotifyParam notify) {
            // A JSON literal null deserializes to null despite the null-forgiving operator, so the
            // check below catches it; malformed JSON throws JsonException instead.
            notify = System.Text.Json.JsonSerializer.Deserialize<WxNotifyParam>(contentStr)!;
            if (notify == null || notify.Resource == null)
            {
                throw new NullReferenceException(nameof(notify));
            }
            // Associated data, nonce and ciphertext are all needed by the AES-GCM decryption, so
            // any one missing throws.
            if (notify.Resource.AssociatedData == null || notify.Resource.Nonce == null || notify.Resource.CipherText == null)
            {
                throw new NullReferenceException("notify.Resource");
            }
            // The APIv3 key is used with the resource's own associated data and nonce; the
            // decrypted text is parsed as the order message.
            var decryptedStr = WxHttpHandler.AesGcmDecrypt(notify.Resource.AssociatedData, notify.Resource.Nonce, notify.Resource.CipherText, key);
            // Decrypted text of null would yield null here, despite the null-forgiving operator.
            return System.Text.Json.JsonSerializer.Deserialize<WxPayOrderMessage>(decryptedStr)!;

        }
        /// <summary>
        /// 获取JsApi支付对应数字签名
        /// </summary>
        public static WxRSASigndParams GetApiPaySign(string orderid, string appid, string prepayid, string certpath, string mchid)
        {
            // Whole seconds since the Unix epoch, later returned as a string.
            var timeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            // GetRandomFileName gives a random short string of letters and digits with one dot,
            // used as the nonce.
            var noncestr = Path.GetRandomFileName();
            var packagestr = "prepay_id=" + prepayid;
            // Four values in fixed order, each followed by a newline, the last included;
            // reordering them or dropping the final newline gives a different signature.
            var strtosign =
                $"{appid}\n{timeStamp}\n{noncestr}\n{packagestr}\n";
            // Signs with the key at certpath for the given merchant id.
            var sign = WxHttpHandler.RSASignData(strtosign, certpath, mchid);
            // The client needs the same nonce and timestamp that were signed, so both are returned
            // with the signature.
            return new WxRSASigndParams()
            {
                Sign = sign,
                Nonce = noncestr,
                TimeStamp = $"{timeStamp}",
                PrepayId = prepayid,
                OrderId = orderid,
            };
        }
        #region 结果类
        /// <summary>
        /// apiv3 JSAPI|APP支付签名
        /// </summary>
        public class WxRSASigndParams {
            /// <summary>
            /// 随机串
            /// </summary>
            [JsonPropertyName("nonce")]
            public string? Nonce { get; set; }


            /// <summary>
            /// 时间字符串
            /// </summary>
            [JsonPropertyName("timestamp")]
            public string? TimeStamp { get; set; }
            /// <summary>
            /// The prepay id as given, without the prepay_id= prefix used in the signed text.
            /// </summary>
            [JsonPropertyName("prepayid")]
            public string? PrepayId { get; set; }
            [JsonPropertyName("sign")]
            public string? Sign { get; set; }

            /// <summary>
            /// Echoed back only; it is not part of the signed text.
            /// </summary>
            [JsonPropertyName("orderid")]
            public string? OrderId { get; set; }

        }
        /// <summary>
        /// 查询订单结果
        /// </summary>
        public class WxQueryOrderResult : WxResponseError
        {
            /// <summary>
            /// 商户订单号
            /// </summary>
            [JsonPropertyName("out_trade_no")]
            public string? OutTradeNo { get; set; }//商户订单号

            [JsonPropertyName("transaction_id")]
            public string? TransactionId { get; set; }//微信支付订单号

            /// <summary>
            /// Read through the string enum converter, so a trade type outside WxTradeType fails
            /// deserialization.
            /// </summary>
            [JsonPropertyName("trade_type")]
            public WxTradeType TradeType { get; set; }//交易类型


            /// <summary>
            /// Likewise a trade state outside WxTradeState fails deserialization.
            /// </summary>
            [JsonPropertyName("trade_state")]
            public WxTradeState TradeState { get; set; }//交易状态

            [JsonPropertyName("trade_state_desc")]
            public string? TradeStateDesc { get; set; }//交易状态描述

            [JsonPropertyName("bank_type")]
            public string? BankType { get; set; }//付款银行类型

            [JsonPropertyName("attach")]
            public string? Attach { get; set; }//附加数据

            /// <summary>
            /// Not nullable, so when the field is absent it stays at DateTime's default value.
            /// </summary>
            [JsonPropertyName("success_time")]
            public DateTime SuccessTime { get; set; }

            [JsonPropertyName("payer")]
            public WxPayerParam? Payer { get; set; }

        }

        /// <summary>
        /// 微信生成订单返回值
        /// </summary>
        public class WxPlaceOnOrderResult : WxResponseError
        {
            /// <summary>
            /// code url
            /// </summary>
            [JsonPropertyName("code_url")]
            public string? UrlCode { get; set; }
        }
        /// <summary>
        /// 微信生成订单返回值
        /// </summary>
        public class WxJsApiPlaceOnOrderResult : WxResponseError
        {
            /// <summary>
            /// 预支付ID
            /// </summary>
            [JsonPropertyName("prepay_id")]
            public string? PrepayId { get; set; }
        }

        /// <summary>
        /// WxJSAPi下单
        /// </summary>
        public class WxJsApiPayPartnerParam : WxPayPartnerParams
        {
            /// <summary>
            /// Serialized under the same payer key as the direct-merchant form, but with sp_openid
            /// and sub_openid.
            /// </summary>
            [JsonPropertyName("payer")]
            public WxPartnerPayerParam? Payer { get; set; }

        }

        /// <summary>
        /// Adds the payer openid to the direct-merchant order fields; JsApiPlaceOnOrder builds this
        /// type.
        /// </summary>
        public class WxJsApiPayParam : WxPayParams
        {
            [JsonPropertyName("payer")]
            public WxPayerParam? Payer { get; set; }
        }

        #endregion
    }
}
