using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.IO;

namespace RalroNia
{
    /// <summary>
    /// 微信API证书管理，用于读取平台证书
    /// </summary>
    public class WxApiCertManager
    {
        /// <summary>
        /// 微信api证书管理实例
        /// </summary>
        /// <param name="mchid">商户号</param>
        /// <param name="serialCode">商户证书ID</param>
        /// <param name="keyPath">商户证书路径，包含秘钥</param>
        /// <param name="apiV3key">微信API-V3秘钥</param>
        /// <param name="localpath">微信平台证书保存路径</param>
        /// <param name="host">请求目标Host，默认为api.mch.weixin.qq.com</param>
        /// <returns>微信证书管理实例</returns>
        public WxApiCertManager(string mchid, string serialCode, string keyPath, string apiV3key, string localpath, string host = "api.mch.weixin.qq.com")
        {
            this.keyPath = keyPath;
            this.mchid = mchid;
            this.serialCode = serialCode;
            this.apiV3key = apiV3key;
            apiHost = host;

            WxLocalCerts = new FileInfo(localpath);
            // A missing cache file or one more than 10 hours old is downloaded again at once. The
            // early return is needed because UpdateLocalCerts sets Collecter itself. If the
            // download fails, Collecter stays null.
            if (!WxLocalCerts.Exists || (DateTime.Now - WxLocalCerts.LastWriteTime).TotalHours > 10)
            {
                UpdateLocalCerts();
                return;
            }

            // A fresh cache file is read as stored. PublicKey was already decrypted before the
            // file was written, so nothing is decrypted here.
            Collecter = JsonSerializer.Deserialize<WxApiCertificatesCollecter>(File.ReadAllText(WxLocalCerts.FullName));
        }

        private readonly string mchid;
        private readonly string serialCode;
        private readonly string keyPath;
        private readonly string apiV3key;
        private readonly string apiHost;
        
        /// <summary>
        /// 证书集合
        /// </summary>
        public WxApiCertificatesCollecter? Collecter { get; private set; }
        /// <summary>
        /// 微信平台证书本地保存信息
        /// </summary>
        public FileInfo WxLocalCerts { get; }

        /// <summary>
        /// 更新平台证书到本地
        /// </summary>
        /// <returns></returns>
        public bool UpdateLocalCerts()
        {
            using WxHttpRequest request = new WxHttpRequest
            {
                MerchantId = mchid,
                SerialNo = serialCode,
                WxApiClinetCertPath = keyPath
            };

            try
            {
                var result = request.WxGetJson($"https://{apiHost}/v3/certificates", 30000);
                // An error reply keeps the certificates already loaded.
                if (!result.IsSuccess)
                {
                    return false;
                }
                var collecter = result.JsonReadAsResponse<WxApiCertificatesCollecter>();

                // A response with no "data" array is treated as empty, and the file is still
                // written with no certificates.
                foreach (var item in collecter?.Certificates ?? Array.Empty<WxApiCertificates>())
                {
                    // Each certificate is decrypted with the API v3 key before serializing. That
                    // way the cache file holds the plaintext PublicKey the constructor reads back.
                    item.PublicKey = WxHttpHandler.AesGcmDecrypt(item.EncryptCertificate.AssociatedData, item.EncryptCertificate.Nonce, item.EncryptCertificate.CipherText, apiV3key);
                }

                // Collecter is replaced only once every certificate is decrypted. This overwrites
                // the whole cache file, so certificates no longer returned by the platform drop out.
                Collecter = collecter;
                File.WriteAllText(WxLocalCerts.FullName, JsonSerializer.Serialize(Collecter));
                // Refresh is needed so LastWriteTime shows this write. Without it, the 10-hour age
                // checks keep seeing the old timestamp and download on every call.
                WxLocalCerts.Refresh();

                return true;
            }
            catch
            {
                // Any failure (timeout, network, JSON, decryption, file write) is reported only as
                // false. The caller then relies on whatever Collecter holds, which is the
                // certificates loaded before unless only the file write failed.
                return false;
            }
        }

        /// <summary>
        /// 获取平台公钥
        /// </summary>
        /// <param name="serialNo">要获取的公钥的序列号</param>
        /// <returns>平台公钥</returns>
        public string? GetPublicKey(string serialNo)
        {
            // The result of the refresh is ignored, so a failed download falls back to the
            // certificates already loaded.
            if((DateTime.Now - WxLocalCerts.LastWriteTime).TotalHours > 10)
            {
                UpdateLocalCerts();
            }

            if (Collecter == null)
            {
                throw new Exception("平台证书无法获取！");
            }

            WxApiCertificates? cert = Collecter.Certificates?.FirstOrDefault(x => x.SerialNumber == serialNo);
            if (cert is not null)
                return cert.PublicKey;
            else
            {
                // An unknown serial forces one extra download, so a newly rotated platform
                // certificate can be found. A second miss returns null rather than retrying.
                UpdateLocalCerts();
                if (Collecter == null)
                {
                    throw new Exception("平台证书无法获取！");
                }

                cert = Collecter.Certificates?.FirstOrDefault(x => x.SerialNumber == serialNo);
                if (cert is not null) 
                    return cert.PublicKey; 
            }
            return null;
        }
    }

    /// <summary>
    /// 证书内容
    /// </summary>
    public class WxApiCertificates
    {
        /// <summary>
        /// 证书序号
        /// </summary>
        [JsonPropertyName("serial_no")]
        public string SerialNumber { get; set; }
        /// <summary>
        /// 生效时间
        /// </summary>
        [JsonPropertyName("effective_time")]
        public  DateTime Effective { get; set; }
        /// <summary>
        /// 过期时间
        /// </summary>
        [JsonPropertyName("expire_time")]
        public DateTime Expire { get; set; }
        /// <summary>
        /// 加密后内容
        /// </summary>
        [JsonPropertyName("encrypt_certificate")]
        public  WxEncryptCertificate EncryptCertificate { get; set;}
        /// <summary>
        /// 实际平台公钥信息
        /// </summary>
        public string PublicKey { get; set; }
    }
    /// <summary>
    /// 证书集合
    /// </summary>
    public class WxApiCertificatesCollecter : WxResponseError
    {
        /// <summary>
        /// 证书数组
        /// </summary>
        [JsonPropertyName("data")]
        public WxApiCertificates[] Certificates { get; set; }
    }

    /// <summary>
    /// 微信加密的证书
    /// </summary>
    public class WxEncryptCertificate
        {
        /// <summary>
        /// 加密方式
        /// </summary>
        [JsonPropertyName("algorithm")]
        public string? Algorithm { get; set; }
        /// <summary>
        /// 加密前添加的随机字段
        /// </summary>
        [JsonPropertyName("nonce")]
        public string? Nonce { get; set; }
        /// <summary>
        /// 加密前增加的额外数据
        /// </summary>
        [JsonPropertyName("associated_data")]
        public string? AssociatedData { get; set; }
        /// <summary>
        /// 加密的Base64密文
        /// </summary>
        [JsonPropertyName("ciphertext")]
        public string? CipherText { get; set; }
    }
}
