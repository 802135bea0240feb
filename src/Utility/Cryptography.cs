/*
 * Provides hashing, salt generation and password-based Rijndael encryption over UTF-8 text and
 * byte arrays. The hash helpers return the digest as Base64 or as upper-case hex. Encrypt and
 * Decrypt derive the key and IV from a password and Base64 salt in the same way. A payload
 * therefore decrypts only with the password and salt that encrypted it. Salt generation and both
 * cipher methods wrap any failure in an Exception that carries the cause.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telbenix.Utility
{
    public static class Cryptography
    {
        public static string GenerateBase64Salt()
        {
            try
            {
                // The "N" format gives 32 hex digits without hyphens. SHA-256 over their UTF-8
                // bytes yields 32 bytes, which is 44 Base64 characters with one '=' pad.
                var guidStr = Guid.NewGuid().ToString("N");
                var guidBytes = Encoding.UTF8.GetBytes(guidStr);

                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(guidBytes);

                return Convert.ToBase64String(hashBytes);
            }
            catch (Exception e)
            {
                throw new Exception("failed to generate base64 salt", e);
            }
        }

        public static string GetMD5ToBase64String(string data)
        {
            // The text is encoded as UTF-8 first, so a given string always gives the same digest.
            // An MD5 digest is 16 bytes, which is 24 Base64 characters.
            return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetMD5ToHexString(string data)
        {
            // Hex output uses two digits per byte, so MD5 gives 32 characters, SHA-256 gives 64
            // and SHA-512 gives 128.
            return ToHexString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA256ToBase64String(string data)
        {
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA256ToHexString(string data)
        {
            return ToHexString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA512ToBase64String(string data)
        {
            return Convert.ToBase64String(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static string GetSHA512ToHexString(string data)
        {
            return ToHexString(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static byte[] Encrypt(byte[] data, string password, string base64Salt)
        {
            try
            {
                using var aes = new RijndaelManaged();
                // The salt string must be valid Base64. Derivation uses the Rfc2898DeriveBytes
                // constructor's default iteration count and hash.
                var deriveBytes = new Rfc2898DeriveBytes(password, Convert.FromBase64String(base64Salt));

                // Key and IV are read in order from one derived stream, key first and then IV.
                // With the default 256-bit key and 128-bit block that is 32 bytes, then 16.
                // Decrypt must read them in this same order to get a matching key.
                aes.Key = deriveBytes.GetBytes(aes.KeySize / 8);
                aes.IV = deriveBytes.GetBytes(aes.BlockSize / 8);

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using var msEncrypt = new MemoryStream();
                using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
                using var bw = new BinaryWriter(csEncrypt);
                csEncrypt.Write(data, 0, data.Length);
                // FlushFinalBlock pads and writes the last block into the memory stream. Without
                // it, ToArray would miss the final block.
                csEncrypt.FlushFinalBlock();

                return msEncrypt.ToArray();
            }
            catch (Exception e)
            {
                throw new Exception("failed to encrypt", e);
            }
        }

        public static byte[] Decrypt(byte[] data, string password, string base64Salt)
        {
            try
            {
                var deriveBytes = new Rfc2898DeriveBytes(password, Convert.FromBase64String(base64Salt));

                using var aes = new RijndaelManaged();
                aes.Key = deriveBytes.GetBytes(aes.KeySize / 8);
                aes.IV = deriveBytes.GetBytes(aes.BlockSize / 8);

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using var msDecrypt = new MemoryStream(data);
                using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
                using var outMs = new MemoryStream();
                // Reading through the CryptoStream decrypts the data and removes the padding. A
                // wrong password or salt usually fails the padding check and surfaces as the
                // wrapped exception.
                csDecrypt.CopyTo(outMs);

                return outMs.ToArray();
            }
            catch (Exception e)
            {
                throw new Exception("failed to decrypt", e);
            }
        }

        public static string ToHexString(byte[] data)
        {
            // A null array gives an empty string rather than an exception.
            if (data == null)
            {
                return string.Empty;
            }

            var stringBuilder = new StringBuilder();
            foreach (var t in data)
            {
                // Each byte becomes two lower-case hex digits, and the whole string is upper-cased
                // at the end. For example, {0x0a, 0xff} gives "0AFF".
                stringBuilder.Append($"{t:x02}");
            }

            return stringBuilder.ToString().ToUpper();
        }
    }
}
