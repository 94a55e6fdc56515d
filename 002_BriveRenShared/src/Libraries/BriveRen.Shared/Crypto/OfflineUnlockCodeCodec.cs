/*
 * Turns payload objects into opaque URL-safe strings and back. Encoding serializes to JSON,
 * encrypts with AES-CBC under a fresh random IV, computes an HMAC-SHA256 over IV plus ciphertext,
 * packs MAC, IV and ciphertext, and Base64url-encodes the result. Both keys come from one shared
 * key string hashed with different suffixes, so the encoder and decoder only need that string.
 * Decoding reverses the steps and checks the MAC before decrypting. It returns null instead of
 * throwing when the text is malformed or tampered with, or when it cannot be decrypted or
 * deserialized. The public methods are typed wrappers over the two generic routines.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriveRen.Shared.DTOs;

namespace BriveRen.Shared.Crypto;

public static class OfflineUnlockCodeCodec
{
    /// <summary>
    /// 32 is the HMAC-SHA256 output size and 16 is the AES block size; the decoder slices the
    /// packed bytes at these offsets, so they must match what the encoder writes.
    /// </summary>
    private const int MacLength = 32;
    private const int IvLength = 16;

    public static string Encode(OfflineUnlockPayload payload, string unlockKey)
    {
        return EncodeGeneric(payload, unlockKey);
    }

    public static OfflineUnlockPayload? Decode(string unlockCode, string unlockKey)
    {
        return DecodeGeneric<OfflineUnlockPayload>(unlockCode, unlockKey);
    }

    public static string EncodeActivationRequest(OfflineActivationRequestPayload payload, string unlockKey)
    {
        return EncodeGeneric(payload, unlockKey);
    }

    public static OfflineActivationRequestPayload? DecodeActivationRequest(string code, string unlockKey)
    {
        return DecodeGeneric<OfflineActivationRequestPayload>(code, unlockKey);
    }

    public static string EncodePortalLinkToken(PortalLinkTokenPayload payload, string tokenKey)
    {
        return EncodeGeneric(payload, tokenKey);
    }

    public static PortalLinkTokenPayload? DecodePortalLinkToken(string token, string tokenKey)
    {
        return DecodeGeneric<PortalLinkTokenPayload>(token, tokenKey);
    }

    public static string EncodeZohoPortalLinkToken(ZohoPortalLinkTokenPayload payload, string tokenKey)
    {
        return EncodeGeneric(payload, tokenKey);
    }

    public static ZohoPortalLinkTokenPayload? DecodeZohoPortalLinkToken(string token, string tokenKey)
    {
        return DecodeGeneric<ZohoPortalLinkTokenPayload>(token, tokenKey);
    }

    private static string EncodeGeneric<T>(T payload, string tokenKey)
    {
        var json = JsonSerializer.Serialize(payload);
        var plain = Encoding.UTF8.GetBytes(json);
        var (aesKey, hmacKey) = DeriveKeys(tokenKey);
        // A new IV is drawn for every call, so encoding the same payload twice yields different
        // strings.
        var iv = RandomNumberGenerator.GetBytes(IvLength);
        byte[] cipherText;
        using (var aes = Aes.Create())
        {
            aes.Key = aesKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var encryptor = aes.CreateEncryptor();
            cipherText = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        }

        byte[] mac;
        using (var hmac = new HMACSHA256(hmacKey))
        {
            // The MAC covers the IV as well as the ciphertext, so changing either makes decoding
            // fail.
            var protectedData = new byte[iv.Length + cipherText.Length];
            Buffer.BlockCopy(iv, 0, protectedData, 0, iv.Length);
            Buffer.BlockCopy(cipherText, 0, protectedData, iv.Length, cipherText.Length);
            mac = hmac.ComputeHash(protectedData);
        }

        // The layout is bytes 0–31 MAC, 32–47 IV, then ciphertext. For example, 20 bytes of JSON
        // pad to 32 bytes of ciphertext, giving 80 packed bytes and 107 Base64url characters after
        // the trailing '=' is trimmed.
        var packed = new byte[mac.Length + iv.Length + cipherText.Length];
        Buffer.BlockCopy(mac, 0, packed, 0, mac.Length);
        Buffer.BlockCopy(iv, 0, packed, mac.Length, iv.Length);
        Buffer.BlockCopy(cipherText, 0, packed, mac.Length + iv.Length, cipherText.Length);
        return Base64UrlEncode(packed);
    }

    private static T? DecodeGeneric<T>(string encoded, string tokenKey) where T : class
    {
        if (string.IsNullOrWhiteSpace(encoded))
            return null;

        byte[] packed;
        try
        {
            packed = Base64UrlDecode(encoded);
        }
        catch
        {
            return null;
        }

        // PKCS7 ciphertext is at least one 16-byte block, so input of 48 bytes or fewer cannot
        // hold MAC, IV and ciphertext and is rejected early.
        if (packed.Length <= MacLength + IvLength)
            return null;

        var (aesKey, hmacKey) = DeriveKeys(tokenKey);
        var expectedMac = packed.AsSpan(0, MacLength).ToArray();
        var iv = packed.AsSpan(MacLength, IvLength).ToArray();
        var cipherText = packed.AsSpan(MacLength + IvLength).ToArray();

        byte[] actualMac;
        using (var hmac = new HMACSHA256(hmacKey))
        {
            var protectedData = new byte[iv.Length + cipherText.Length];
            Buffer.BlockCopy(iv, 0, protectedData, 0, iv.Length);
            Buffer.BlockCopy(cipherText, 0, protectedData, iv.Length, cipherText.Length);
            actualMac = hmac.ComputeHash(protectedData);
        }

        // The comparison runs in constant time, and it happens before decryption so tampered data
        // never reaches the decryptor.
        if (!CryptographicOperations.FixedTimeEquals(expectedMac, actualMac))
            return null;

        byte[] plain;
        try
        {
            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            // Bad padding or a ciphertext length that is not a block multiple throws here, and the
            // catch turns that into null.
            plain = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
        }
        catch
        {
            return null;
        }

        try
        {
            // Invalid JSON or a shape that does not fit T is caught and returns null; the JSON
            // literal null also yields null.
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(plain));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The different suffixes give two unrelated 32-byte SHA-256 digests, and a 32-byte key selects
    /// AES-256.
    /// </summary>
    private static (byte[] AesKey, byte[] HmacKey) DeriveKeys(string unlockKey)
    {
        var aesKey = SHA256.HashData(Encoding.UTF8.GetBytes(unlockKey + "|aes"));
        var hmacKey = SHA256.HashData(Encoding.UTF8.GetBytes(unlockKey + "|hmac"));
        return (aesKey, hmacKey);
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Standard Base64 is made URL-safe by swapping '+' and '/' for '-' and '_' and dropping
        // the '=' padding.
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var normalized = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length modulo 4: a remainder of 2 needs "==", 3 needs "=",
        // and 0 needs none. A remainder of 1 makes FromBase64String throw, which the caller
        // catches.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
