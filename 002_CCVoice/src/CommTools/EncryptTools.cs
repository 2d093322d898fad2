using System.Security.Cryptography;
using System.Text;

namespace CommTools;

/// <summary>
/// Hashes and AES-CBC (PKCS7) shared by the server and the module protocol.
/// </summary>
public static class EncryptTools
{
    /// <summary>
    /// Upper-case hex of SHA-256 over salt + text.
    /// </summary>
    public static string GetSHA256Code(string text, string salt)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + text)));
    }

    /// <summary>
    /// Upper-case hex of MD5 over salt + text.
    /// </summary>
    public static string GetMD5Code(string text, string salt)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(salt + text)));
    }

    public static string AESEncrypt(string plainText, string key, string iv, int keyBytes)
    {
        using var aes = Create(key, iv, keyBytes);
        var data = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(aes.EncryptCbc(data, aes.IV));
    }

    public static string AESDecrypt(string cipherBase64, string key, string iv, int keyBytes)
    {
        using var aes = Create(key, iv, keyBytes);
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherBase64), aes.IV));
    }

    /// <summary>
    /// Key and IV are the UTF-8 bytes of the texts, cut or zero-padded to keyBytes and 16.
    /// </summary>
    static Aes Create(string key, string iv, int keyBytes)
    {
        var aes = Aes.Create();
        aes.Key = Fit(key, keyBytes);
        aes.IV = Fit(iv, 16);
        return aes;
    }

    static byte[] Fit(string text, int length)
    {
        var bytes = new byte[length];
        var src = Encoding.UTF8.GetBytes(text ?? "");
        Array.Copy(src, bytes, Math.Min(src.Length, length));
        return bytes;
    }
}
