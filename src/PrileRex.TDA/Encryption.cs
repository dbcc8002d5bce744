/*
 * Static helpers over .NET cryptography: they build RSA keys from dot-separated Base64 text,
 * create AES-CBC objects with PKCS7 padding, and encrypt and decrypt bytes, strings, streams and
 * files. Every AES ciphertext written here starts with its 16-byte IV, followed by the cipher
 * text. Every decrypt method reads the IV back from that prefix, so encrypt and decrypt must be
 * used as matching pairs. The password variants derive a 256-bit key with PBKDF2 and use the IV as
 * the salt. Salted SHA-256 hashes follow a similar layout: 16 random salt bytes, then the digest.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace PrileRex.TDA
{
    public static class Encryption
    {
        /// <summary>
        /// Returns an RSA object loaded from the parsed key text. A two-field text gives a
        /// public-only key, and an eight-field text gives a private key.
        /// </summary>
        public static RSA RSACngCreate(byte[] keyData)
        {
            var rsa = RSA.Create();
            rsa.ImportParameters(GenerateRSAParameters(keyData));
            return rsa;
        }

        private static RSAParameters GenerateRSAParameters(byte[] keyData)
        {
            // The text is decoded as UTF-8 and split into Base64 fields on dots, which cannot
            // occur inside Base64. The fields are modulus and exponent, optionally followed by P,
            // Q, DP, DQ, InverseQ and D in that order. Any other field count, such as three,
            // throws InvalidDataException.
            var keyParts = Encoding.UTF8.GetString(keyData).Split('.');
            if (keyParts.Length != 2 && keyParts.Length != 8)
                throw new InvalidDataException();

            var result = new RSAParameters
            {
                Modulus = Convert.FromBase64String(keyParts[0]),
                Exponent = Convert.FromBase64String(keyParts[1])
            };

            if (keyParts.Length == 8)
            {
                result.P = Convert.FromBase64String(keyParts[2]);
                result.Q = Convert.FromBase64String(keyParts[3]);
                result.DP = Convert.FromBase64String(keyParts[4]);
                result.DQ = Convert.FromBase64String(keyParts[5]);
                result.InverseQ = Convert.FromBase64String(keyParts[6]);
                result.D = Convert.FromBase64String(keyParts[7]);
            }
            return result;
        }

        /// <summary>
        /// Creates a fresh AES-256 object with a random key and IV. Callers that need to reuse the
        /// key read it from Key.
        /// </summary>
        public static Aes AesCreate()
        {
            var csp = Aes.Create();
            csp.KeySize = 256;
            csp.Mode = CipherMode.CBC;
            csp.Padding = PaddingMode.PKCS7;
            csp.GenerateKey();
            csp.GenerateIV();
            return csp;
        }

        public static Aes AesCreate(byte[] key)
        {
            var csp = Aes.Create();
            // The key size follows the supplied key: a 16-, 24- or 32-byte key gives AES-128, -192
            // or -256.
            csp.KeySize = key.Length * 8;
            csp.Mode = CipherMode.CBC;
            csp.Padding = PaddingMode.PKCS7;
            csp.Key = key;
            csp.GenerateIV();
            return csp;
        }

        public static byte[] SymEncrypt(this Aes csp, string data)
        {
            return SymEncrypt(csp, Encoding.UTF8.GetBytes(data));
        }

        public static byte[] SymEncrypt(this Aes csp, byte[] data)
        {
            // Only the key of csp is used. Each call creates a new AES object with a fresh random
            // IV, so encrypting the same data twice gives different output. For example, 20 bytes
            // of data become 16 IV bytes plus 32 padded cipher bytes, 48 in all.
            var encrypter = AesCreate(csp.Key);
            using (var stream = new MemoryStream())
            {
                stream.Write(encrypter.IV, 0, encrypter.IV.Length);
                using (var cryptoStream = new CryptoStream(stream, encrypter.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block, so the stream is complete
                    // before ToArray reads it.
                    cryptoStream.FlushFinalBlock();
                    return stream.ToArray();
                }
            }
        }

        public static byte[] SymEncryptWithPassword(string data, string password, int iterations = 1000)
        {
            return SymEncryptWithPassword(Encoding.UTF8.GetBytes(data), password, iterations);
        }

        public static byte[] SymEncryptWithPassword(byte[] data, string password, int iterations = 1000)
        {
            // The random IV from AesCreate doubles as the PBKDF2 salt, and the random key that
            // AesCreate generated is replaced by the derived one. Each call therefore gets a
            // different key, and decryption can rebuild it from the stored IV alone.
            var csp = AesCreate();
            using (var derivedBytes = new Rfc2898DeriveBytes(password, csp.IV, iterations))
            {
                csp.Key = derivedBytes.GetBytes(32); // 256 bit key
                using (var stream = new MemoryStream())
                {
                    stream.Write(csp.IV, 0, csp.IV.Length);
                    using (var cryptoStream = new CryptoStream(stream, csp.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data, 0, data.Length);
                        cryptoStream.FlushFinalBlock();
                        return stream.ToArray();
                    }
                }
            }
        }

        public static string SymDecryptToString(this Aes csp, byte[] data)
        {
            return Encoding.UTF8.GetString(SymDecrypt(csp, data));
        }

        public static byte[] SymDecrypt(this Aes csp, byte[] data)
        {
            // Expects the SymEncrypt layout: the first 16 bytes are the IV and the rest is
            // ciphertext, decrypted with the key from csp. Input shorter than 16 bytes makes
            // Array.Copy throw.
            var IV = new byte[16];
            Array.Copy(data, 0, IV, 0, 16);
            using (var stream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(stream, csp.CreateDecryptor(csp.Key, IV), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 16, data.Length - 16);
                    cryptoStream.FlushFinalBlock();
                    return stream.ToArray();
                }
            }
        }

        public static string SymDecryptWithPasswordToString(byte[] data, string password, int iterations = 1000)
        {
            return Encoding.UTF8.GetString(SymDecryptWithPassword(data, password, iterations));
        }

        public static byte[] SymDecryptWithPassword(byte[] data, string password, int iterations = 1000)
        {
            // The IV prefix doubles as the salt, as in SymEncryptWithPassword, so the same
            // password rebuilds the same 32-byte key.
            var IV = new byte[16];
            Array.Copy(data, 0, IV, 0, 16);
            // The count has to match the one used to encrypt; both default to 1000.
            using (var derivedBytes = new Rfc2898DeriveBytes(password, IV, iterations))
            {
                var csp = AesCreate(derivedBytes.GetBytes(32));
                using (var stream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(stream, csp.CreateDecryptor(csp.Key, IV), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data, 16, data.Length - 16);
                        cryptoStream.FlushFinalBlock();
                        return stream.ToArray();
                    }
                }
            }
        }

        public static byte[] GenerateSHA256HashWithSalt(string data)
        {
            return GenerateSHA256HashWithSalt(Encoding.UTF8.GetBytes(data));
        }

        public static byte[] GenerateSHA256HashWithSalt(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                using (var dataStream = new MemoryStream())
                {
                    using (var hashStream = new MemoryStream())
                    {
                        using (var rng = RandomNumberGenerator.Create())
                        {
                            // Each call draws a new 16-byte random salt, so hashing the same input
                            // twice gives different results. The salt is hashed in front of the
                            // data, and the 48-byte result is the salt followed by the 32-byte
                            // digest.
                            var salt = new byte[16];
                            rng.GetBytes(salt);
                            dataStream.Write(salt, 0, salt.Length);
                            dataStream.Write(data, 0, data.Length);
                            dataStream.Position = 0;

                            var hash = sha256.ComputeHash(dataStream);
                            hashStream.Write(salt, 0, salt.Length);
                            hashStream.Write(hash, 0, hash.Length);
                            return hashStream.ToArray();
                        }
                    }
                }
            }
        }

        public static bool CompareSHA256HashWithSalt(string data, string hash)
        {
            // The stored hash arrives as Base64 text of the salt-plus-digest bytes made by
            // GenerateSHA256HashWithSalt.
            return CompareSHA256HashWithSalt(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(hash));
        }

        public static bool CompareSHA256HashWithSalt(byte[] data, byte[] hash)
        {
            var salt = new byte[16];
            // Takes the salt from the first 16 bytes and rehashes salt plus data the same way the
            // generator did. The fresh digest is then compared with the tail of hash through their
            // Base64 forms.
            Array.Copy(hash, 0, salt, 0, 16);

            using (var sha256 = SHA256.Create())
            {
                using (var dataStream = new MemoryStream())
                {
                    dataStream.Write(salt, 0, salt.Length);
                    dataStream.Write(data, 0, data.Length);
                    dataStream.Position = 0;

                    var computed = sha256.ComputeHash(dataStream);
                    return Convert.ToBase64String(computed) == Convert.ToBase64String(hash, 16, hash.Length - 16);
                }
            }
        }

        public static void SymEncryptFileToFile(this Aes csp, string sourceFile, string targetFile)
        {
            // FileMode.Create overwrites an existing target file, and both files are closed once
            // encryption ends.
            using (var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
            using (var target = new FileStream(targetFile, FileMode.Create))
                SymEncrypt(csp, source, target);
        }

        public static void SymEncrypt(this Aes csp, Stream source, Stream destination)
        {
            // Stream form of SymEncrypt with the same IV-then-ciphertext layout. Disposing the
            // CryptoStream writes the final padded block and also closes destination.
            var encrypter = AesCreate(csp.Key);
            destination.Write(encrypter.IV, 0, encrypter.IV.Length);
            using (var cryptoStream = new CryptoStream(destination, encrypter.CreateEncryptor(), CryptoStreamMode.Write))
                source.CopyTo(cryptoStream);
        }

        public static void SymDecryptFileToFile(this Aes csp, string sourceFile, string targetFile)
        {
            using (var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
            using (var target = new FileStream(targetFile, FileMode.Create))
                SymDecrypt(csp, source, target);
        }

        public static void SymDecrypt(this Aes csp, Stream source, Stream destination)
        {
            var encrypter = AesCreate(csp.Key);
            // Reads the IV prefix from the current position of source, then decrypts the remainder
            // while copying it to destination. The stream output uses the same layout as the
            // byte-array methods.
            var IV = new byte[encrypter.IV.Length];
            source.Read(IV, 0, IV.Length);
            encrypter.IV = IV;
            using (var cryptoStream = new CryptoStream(source, encrypter.CreateDecryptor(), CryptoStreamMode.Read))
                cryptoStream.CopyTo(destination);
        }
    }
}
