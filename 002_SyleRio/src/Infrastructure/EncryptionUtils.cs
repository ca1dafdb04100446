using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts text for the local session file with AES-256 in CBC mode and PKCS7 padding. The key
/// is the SHA-256 of the UTF-8 key text; a random 16-byte IV goes first, before the cipher text,
/// and the whole is Base64.
/// </summary>
public static class EncryptionUtils
{
    public static string Encrypt(string plainText, string key)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            aes.GenerateIV();

            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] cipherBytes = aes.EncryptCbc(plainBytes, aes.IV, PaddingMode.PKCS7);

            byte[] result = new byte[aes.IV.Length + cipherBytes.Length];
            Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
            Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);
            return Convert.ToBase64String(result);
        }
    }
}
