/*
 * Signs every outgoing WeChat Pay API v3 request and holds the crypto helpers the other classes
 * use. WxHttpRequest builds its HttpClient around this handler and passes itself in. SendAsync
 * then reads the merchant id, certificate path, serial number and body text from that request
 * object at send time and adds an Authorization header built by BuildAuth. WxApiCertManager uses
 * AesGcmDecrypt to unpack platform certificates, and WxHttpResponse uses RSAVerifyData to check
 * reply signatures.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System.IO;
using System;
using System.Net;
using System.Text.Json;
using System.Net.Http;

namespace RalroNia
{
    /// <summary>
    /// wxApi http请求管理处理,用于自动构建请求
    /// </summary>
    public class WxHttpHandler : DelegatingHandler
    {
        /// <summary>
        /// 此handler基于的请求
        /// </summary>
        public IWxHttpRequest Request { get; }

        /// <summary>
        /// 基于入参构建handler
        /// </summary>
        /// <param name="request">请求单例</param>
        public WxHttpHandler(IWxHttpRequest request)
        {
            // DelegatingHandler needs an inner handler to forward to. The proxy is read only once,
            // here, so WxHttpRequest sets Proxy before it constructs this handler, and a later
            // change to Proxy does not reach it.
            InnerHandler = new HttpClientHandler() { Proxy = request.Proxy, UseProxy = request.Proxy != null };
            Request = request;
        }

        /// <summary>
        /// <see cref="DelegatingHandler.SendAsync(HttpRequestMessage, CancellationToken)"/>
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string authorization = BuildAuth(request);

            string wxAuth = "WECHATPAY2-SHA256-RSA2048 " + authorization;

            request.Headers.Add("Authorization", wxAuth);
            // Accept and User-Agent come from the request object, whose virtual properties a
            // subclass can override.
            request.Headers.Add("User-Agent", Request.UserAgent);
            request.Headers.Add("Accept", Request.Accept);
            request.Headers.Add("accept-language", "zh-CN");

            return base.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// 构建请求
        /// </summary>
        /// <param name="request">请求内容</param>
        /// <returns>验签内容</returns>
        protected string BuildAuth(HttpRequestMessage request)
        {
            string method = request.Method.ToString();
            string url = request.RequestUri?.PathAndQuery ?? "/";   // 取url的自定义资源路径
            long timeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();     // 默认为10位的时间戳
            // Path.GetRandomFileName is used here only as a random string, and the same value must
            // appear as nonce_str in the header below.
            string nonceStr = Path.GetRandomFileName();             // 随机数

            // The signed text is five fields, each followed by a newline: method, path, timestamp,
            // nonce and body. For a GET, WxGetJson clears Content, so the body field is empty and
            // the text ends in two newlines. The merchant id is passed as the certificate
            // password.
            var signText = RSASignData($"{method}\n{url}\n{timeStamp}\n{nonceStr}\n{Request.BodyContent}\n", Request.WxApiClinetCertPath, Request.MerchantId);

            // Each value here must be the one that went into the signed text above.
            return $"mchid=\"{Request.MerchantId}\",nonce_str=\"{nonceStr}\",timestamp=\"{timeStamp}\",serial_no=\"{Request.SerialNo}\",signature=\"{signText}\"";
        }
        #region 加密方法

        /// <summary>
        /// 私钥计算base64的sha256+rsa签名值
        /// </summary>
        /// <param name="plaintext">待计算内容</param>
        /// <param name="fp">证书路径</param>
        /// <param name="pw">证书密码</param>
        /// <returns>base64签名值，请求时使用</returns>
        static public string RSASignData(string plaintext, string fp, string pw)
        {
            if (string.IsNullOrWhiteSpace(fp))
            {
                throw new ArgumentNullException(nameof(fp));
            }

            using X509Certificate2 certificate = new X509Certificate2(fp, pw, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
            // The PKCS#12 file is loaded with Exportable so its private key can be exported as XML
            // and imported again into RSACryptoServiceProvider; a certificate with no RSA private
            // key throws.
            string privateKeyXml = certificate.GetRSAPrivateKey()?.ToXmlString(true) ?? throw new NullReferenceException("秘钥不能为空");
            using RSACryptoServiceProvider rsaCrypto = new RSACryptoServiceProvider();
            rsaCrypto.FromXmlString(privateKeyXml);
            byte[] data = Encoding.UTF8.GetBytes(plaintext);
            // This is an SHA-256 PKCS#1 v1.5 signature; for a 2048-bit key it is 256 bytes, or 344
            // Base64 characters.
            return Convert.ToBase64String(rsaCrypto.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// 计算RSA签名，用于wxPay请求验证
        /// </summary>
        /// <param name="plaintext">待验证的明文内容</param>
        /// <param name="signtext">收到的平台签名</param>
        /// <param name="apipublickey">公钥</param>
        /// <returns>是否为微信平台的数据</returns>
        static public bool RSAVerifyData(string plaintext, string signtext, string apipublickey)
        {
            using X509Certificate2 apiCert = new X509Certificate2(Encoding.UTF8.GetBytes(apipublickey));
            using RSA? rsaPublic = apiCert.GetRSAPublicKey();
            if (rsaPublic == null)
                throw new NullReferenceException("RSACryptography为空");

            byte[] data = Encoding.UTF8.GetBytes(plaintext);
            // The apipublickey text is parsed as a certificate to reach its public key, and a
            // signtext that is not valid Base64 throws FormatException here.
            byte[] signData = Convert.FromBase64String(signtext);

            // A signature that does not match returns false rather than throwing.
            return rsaPublic.VerifyData(data, signData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// 公钥加密RSA数据
        /// </summary>
        /// <param name="plaintext">待加密的明文</param>
        /// <param name="fp">证书相对路径</param>
        /// <param name="pw">证书密码</param>
        /// <returns>加密后的Base64编码字符串</returns>
        static public string? RSAEncrypt(string plaintext, string fp, string pw)
        {
            using X509Certificate2 cert = new X509Certificate2(fp, pw);
            using RSA? rsaPublic = cert.GetRSAPublicKey();
            if (rsaPublic == null)
                throw new NullReferenceException("RSACryptography为空");

            byte[] rgb = Encoding.UTF8.GetBytes(plaintext);
            // PKCS#1 v1.5 padding takes 11 bytes per block, so a 2048-bit key fits 256 − 11 = 245
            // plaintext bytes in each block. A 600-byte input is split into 245, 245 and 110 bytes
            // and yields three 256-byte blocks, 768 bytes in all; an empty input returns an empty
            // string.
            int blockSize = (rsaPublic.KeySize / 8) - 11;
            using MemoryStream ms = new MemoryStream();
            int pos = 0;
            while (pos < rgb.Length)
            {
                int len = Math.Min(blockSize, rgb.Length - pos);
                byte[] temp = new byte[len];
                Array.Copy(rgb, pos, temp, 0, len);
                byte[] encryptedData = rsaPublic.Encrypt(temp, RSAEncryptionPadding.Pkcs1);
                ms.Write(encryptedData, 0, encryptedData.Length);
                pos += len;
            }
            return Convert.ToBase64String(ms.ToArray(), Base64FormattingOptions.None);
        }

        /// <summary>
        /// 私钥解密RSA数据
        /// </summary>
        /// <param name="ciphertext">已被加密的Base64字符串</param>
        /// <param name="fp">证书相对路径</param>
        /// <param name="pw">证书密码</param>
        /// <returns>解密后的字符串</returns>
        static public string? RSADecrypt(string ciphertext, string fp, string pw)
        {
            using X509Certificate2 cert = new X509Certificate2(fp, pw); // 获取私钥，注意密码
            using RSA? rsaPrivate = cert.GetRSAPrivateKey();
            if (rsaPrivate == null)
                throw new NullReferenceException("RSACryptography为空");

            byte[] rgb = Convert.FromBase64String(ciphertext);
            // Each encrypted block is exactly KeySize/8 bytes (256 for a 2048-bit key), the size
            // of the blocks RSAEncrypt writes. Each block is decrypted on its own, and the bytes
            // are decoded only at the end, so a UTF-8 character split across two blocks still
            // decodes whole.
            int blockSize = rsaPrivate.KeySize / 8;
            using MemoryStream ms = new MemoryStream();
            int pos = 0;
            while (pos < rgb.Length)
            {
                int len = Math.Min(blockSize, rgb.Length - pos);
                byte[] temp = new byte[len];
                Array.Copy(rgb, pos, temp, 0, len);
                byte[] decryptData = rsaPrivate.Decrypt(temp, RSAEncryptionPadding.Pkcs1);
                ms.Write(decryptData, 0, decryptData.Length);
                pos += len;
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// AES解密文件
        /// </summary>
        /// <param name="associatedData">附加数据包</param>
        /// <param name="nonce">64字符自定义随机串</param>
        /// <param name="ciphertext">需要解密的字符串密文</param>
        /// <param name="key">证密钥</param>
        /// <returns>解密后的本文</returns>
        static public string AesGcmDecrypt(string associatedData, string nonce, string ciphertext, string key)
        {
            var gcmBlockCipher = new GcmBlockCipher(new AesEngine());
            // The UTF-8 bytes of the key string are used directly as the AES key, so the string
            // must come to 16, 24 or 32 bytes. The nonce and associated data are also taken as
            // UTF-8 bytes.
            var aeadParameters = new AeadParameters(new KeyParameter(Encoding.UTF8.GetBytes(key)),
                                                    128,      //这是约定好的值
                                                    Encoding.UTF8.GetBytes(nonce),
                                                    Encoding.UTF8.GetBytes(associatedData));
            gcmBlockCipher.Init(false, aeadParameters);

            byte[] messages = Convert.FromBase64String(ciphertext);
            // The ciphertext ends with the 16-byte tag, so GetOutputSize returns the input length
            // minus 16; 1,000 decoded bytes give a 984-byte buffer.
            byte[] plainText = new byte[gcmBlockCipher.GetOutputSize(messages.Length)];

            int length = gcmBlockCipher.ProcessBytes(messages, 0, messages.Length, plainText, 0);
            // DoFinal checks the tag and throws InvalidCipherTextException when the key, nonce,
            // associated data or ciphertext do not match.
            gcmBlockCipher.DoFinal(plainText, length);
            return Encoding.UTF8.GetString(plainText);
        }
        #endregion
    }
}
