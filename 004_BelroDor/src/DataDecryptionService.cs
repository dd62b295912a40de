/*
 * Decodes license data: the payload after a length-prefixed header is AES-decrypted with a key and
 * IV taken from MagicString, then gunzipped and read as UTF-8. Separate helpers check an RSA SHA-1
 * signature against the embedded public key, compute a one-byte checksum of a text, and convert
 * between standard base64 and a key form without padding that uses '_' and '~'.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal class DataDecryptionService
{
    private const string LicensePublicRsaKey2023 = "<RSAKeyValue><Modulus>0HUbBcPZVRJNcGLZFYHIRSDKHEEFIRpHLpw5wbZKboAnVlIkm7h0oOg8f1egUHh8DbAPFHW7ppK6JA/s3OGYsrj/wAWpFs9XkHmPk0h3m2nZ/rGucUUUup2HSj3TzEBlA2ItqIR135E9rN9J7odZn5MF9WOKr+QDaP7iByx8RbU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public const string MagicString = "In computer science, synchronization refers to one of two distinct but related concepts: synchronization of processes, and synchronization of data.";

    /// <summary>
    /// Missing padding is restored before decoding. For example, a 6-character input has remainder
    /// 2 and gets two '=' to reach 8 characters.
    /// </summary>
    public static byte[] FromBase64String(string base64String)
    {
        if (base64String == null)
        {
            throw new FormatException($"Invalid Base64 format");
        }
        // Adjust string length if not divisible by 4
        var blockSizeError = base64String.Length % 4;
        if (blockSizeError > 0)
        {
            base64String += new string('=', 4 - blockSizeError);
        }
        return Convert.FromBase64String(base64String);
    }

    public static string Decrypt(string encryptedData)
    {
        var bytes = FromBase64String(encryptedData);
        // Byte 1 holds the header length after the first two bytes, so bytes[1] = 5 makes the
        // payload start at index 7.
        var licenseTextStart = 2 + bytes[1];
        if (licenseTextStart > bytes.Length)
        {
            throw new FormatException($"Invalid encrypted data format");
        }
        return DecryptMessage(bytes.Skip(licenseTextStart).ToArray());
    }

    private static string DecryptMessage(byte[] encryptedMessageBytes)
    {
        using var aes = Aes.Create();
        // The key takes the first Key.Length characters of MagicString, each cut to a byte, and
        // the IV takes the characters that follow.
        aes.Key = MagicString.ToCharArray().Select(c => (byte)c).Take(aes.Key.Length).ToArray();
        aes.IV = MagicString.ToCharArray().Select(c => (byte)c).Skip(aes.Key.Length).Take(aes.IV.Length).ToArray();
        var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

        using var memoryStream = new MemoryStream(encryptedMessageBytes);
        using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
        // The streams are chained so the data is decrypted first and then decompressed, which
        // means it must have been compressed before it was encrypted.
        using var decompressionStream = new GZipStream(cryptoStream, CompressionMode.Decompress);
        using var streamReader = new StreamReader(decompressionStream, Encoding.UTF8);

        return streamReader.ReadToEnd();
    }

    public static bool VerifyDataRsa2023(byte[] data, byte[] signature)
    {
        var rsaProvider = new RSACryptoServiceProvider();
        rsaProvider.FromXmlString(LicensePublicRsaKey2023);
        // Expects a PKCS#1 v1.5 signature over a SHA-1 hash of data.
        return rsaProvider.VerifyData(data, SHA1.Create(), signature);
    }

    public static byte GetSimpleChecksum(string text)
    {
        // Starts at 13 and folds in each char as h*17 XOR c, then keeps the low byte. For "A":
        // 13*17 = 221, 221 ^ 65 = 156.
        return (byte)(text.Aggregate(13, (h, c) => (h * 17) ^ c) % 256);
    }

    public static string ToKeyBase64(byte[] data)
    {
        // The output has no '+', '/' or '='. FromKeyBase64 swaps the characters back, and
        // FromBase64String restores the padding.
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '_').Replace('/', '~');
    }

    public static byte[] FromKeyBase64(string encodedData)
    {
        return FromBase64String(encodedData.Replace('_', '+').Replace('~', '/'));
    }
}
