/*
 * Checks WxHttpHandler's RSA signing, verifying, encrypting and decrypting with the merchant
 * PKCS#12 file, and its AES-256-GCM decryption, against data built here. The constants and helpers
 * are public and static so that the other test classes import them with using static and build the
 * same keys and ciphertexts.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalroNia;

namespace RalroNia.Tests;

public class CryptoTests
{
    public const string MchId = "1900000001";
    public const string ApiV3Key = "0123456789abcdefghijABCDEFGHIJ01";
    public static readonly string MerchantP12 = Path.Combine(AppContext.BaseDirectory, "merchant.p12");
    /// <summary>
    /// Reads the PKCS#12 file again on every access, with the merchant id as its password, and
    /// gives only the certificate PEM, so verification runs on the public key alone.
    /// </summary>
    public static string MerchantPem => X509CertificateLoader.LoadPkcs12FromFile(MerchantP12, MchId).ExportCertificatePem();

    /// <summary>AES-256-GCM as the platform encrypts: ciphertext and tag together in Base64.</summary>
    public static string AesGcmEncrypt(string plaintext, string nonce, string associatedData, string key)
    {
        byte[] plain = Encoding.UTF8.GetBytes(plaintext), cipher = new byte[plain.Length], tag = new byte[16];
        // AES-256 needs a 32-byte key, which the 32 ASCII characters of ApiV3Key give, and .NET's
        // AesGcm takes only 12-byte nonces, such as "0123456789ab".
        using var aes = new AesGcm(Encoding.UTF8.GetBytes(key), 16);
        aes.Encrypt(Encoding.UTF8.GetBytes(nonce), plain, cipher, tag, Encoding.UTF8.GetBytes(associatedData));
        return Convert.ToBase64String(cipher.Concat(tag).ToArray());
    }

    [Fact]
    public void SignatureVerifiesOnlyOverTheSignedText()
    {
        // The text follows the request-signing layout: method, path, timestamp, nonce and body,
        // each ending in a newline, so an empty body leaves "\n\n" at the end.
        string sign = WxHttpHandler.RSASignData("GET\n/v3/certificates\n1700000000\nab12cd34.xyz\n\n", MerchantP12, MchId);

        Assert.True(WxHttpHandler.RSAVerifyData("GET\n/v3/certificates\n1700000000\nab12cd34.xyz\n\n", sign, MerchantPem));
        // This text differs only by the body "{}", so the check shows that the signature covers
        // the body.
        Assert.False(WxHttpHandler.RSAVerifyData("GET\n/v3/certificates\n1700000000\nab12cd34.xyz\n{}\n", sign, MerchantPem));
    }

    [Fact]
    public void EncryptThenDecryptOverSeveralBlocksGivesTheTextBack()
    {
        string text = string.Concat(Enumerable.Repeat("敏感信息 sensitive-", 30));
        // Each repetition is 4 CJK characters at 3 bytes plus 11 ASCII bytes, which is 23 bytes,
        // so 30 repetitions give 690 bytes. That is past the 245 bytes that one RSA-2048 PKCS#1
        // v1.5 encryption can take.
        Assert.True(Encoding.UTF8.GetByteCount(text) > 245);

        string? cipher = WxHttpHandler.RSAEncrypt(text, MerchantP12, MchId);

        Assert.Equal(text, WxHttpHandler.RSADecrypt(cipher!, MerchantP12, MchId));
    }

    [Fact]
    public void SigningWithoutACertificatePathThrows()
    {
        Assert.Throws<ArgumentNullException>(() => WxHttpHandler.RSASignData("text", "", MchId));
    }

    [Fact]
    public void AesGcmDecryptNeedsTheRightKey()
    {
        string cipher = AesGcmEncrypt("{\"serial_no\":\"A1\"}", "0123456789ab", "certificate", ApiV3Key);

        Assert.Equal("{\"serial_no\":\"A1\"}", WxHttpHandler.AesGcmDecrypt("certificate", "0123456789ab", cipher, ApiV3Key));
        // Swapping '0' for '9' changes the first byte of the key, so the GCM tag check fails. Only
        // some exception is required, not a particular type.
        Assert.ThrowsAny<Exception>(() => WxHttpHandler.AesGcmDecrypt("certificate", "0123456789ab", cipher, ApiV3Key.Replace('0', '9')));
    }
}
