/*
 * Checks the Encryption helpers from the outside. AES with a generated key round-trips text with a
 * new ciphertext each time, and password AES round-trips and rejects a wrong password. File
 * encryption round-trips, the salted SHA-256 hash matches only its input, and RSA keys built from
 * dot-joined Base64 parameters pair up.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PrileRex.TDA.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void AesWithKeyRoundTripsAndUsesFreshIv()
        {
            var aes = Encryption.AesCreate();

            var first = aes.SymEncrypt("registration data");

            Assert.Equal("registration data", aes.SymDecryptToString(first));
            // Encrypting the same text twice must give different bytes, so each SymEncrypt call
            // cannot reuse one IV.
            Assert.NotEqual(first, aes.SymEncrypt("registration data"));
        }

        [Fact]
        public void AesWithPasswordRoundTripsAndRefusesAnotherPassword()
        {
            var data = Encryption.SymEncryptWithPassword("settings", "correct horse");

            Assert.Equal("settings", Encryption.SymDecryptWithPasswordToString(data, "correct horse"));
            // ThrowsAny accepts any CryptographicException subclass, so the test fixes only that a
            // wrong password throws rather than returning text.
            Assert.ThrowsAny<CryptographicException>(() => Encryption.SymDecryptWithPasswordToString(data, "wrong horse"));
        }

        [Fact]
        public void AesWithPasswordRoundTripsWithAnotherIterationCount()
        {
            var data = Encryption.SymEncryptWithPassword("settings", "correct horse", 5000);

            // The same count of 5000 is passed to both calls; a mismatch between the counts is not
            // tested.
            Assert.Equal("settings", Encryption.SymDecryptWithPasswordToString(data, "correct horse", 5000));
        }

        [Fact]
        public void AesFileRoundTrips()
        {
            var aes = Encryption.AesCreate();
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "plain.txt"), "module list");

            aes.SymEncryptFileToFile(Path.Combine(folder, "plain.txt"), Path.Combine(folder, "cipher.bin"));
            aes.SymDecryptFileToFile(Path.Combine(folder, "cipher.bin"), Path.Combine(folder, "back.txt"));

            Assert.NotEqual("module list", File.ReadAllText(Path.Combine(folder, "cipher.bin")));
            Assert.Equal("module list", File.ReadAllText(Path.Combine(folder, "back.txt")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SaltedHashMatchesOnlyItsInput()
        {
            // The hash comes back as bytes, but the compare method takes their Base64 string.
            var hash = Convert.ToBase64String(Encryption.GenerateSHA256HashWithSalt("access key"));

            Assert.True(Encryption.CompareSHA256HashWithSalt("access key", hash));
            Assert.False(Encryption.CompareSHA256HashWithSalt("other key", hash));
        }

        [Fact]
        public void RsaPublicKeyEncryptsWhatPrivateKeyDecrypts()
        {
            RSAParameters p;
            using (var rsa = RSA.Create())
            {
                p = rsa.ExportParameters(true);
            }
            // Builds the key format RSACngCreate reads: Base64 of each RSAParameters field joined
            // by dots, in the order Modulus, Exponent and, for a private key, P, Q, DP, DQ,
            // InverseQ, D.
            string Join(params byte[][] parts) => string.Join(".", Array.ConvertAll(parts, Convert.ToBase64String));

            var publicKey = Encryption.RSACngCreate(Encoding.UTF8.GetBytes(Join(p.Modulus, p.Exponent)));
            var privateKey = Encryption.RSACngCreate(Encoding.UTF8.GetBytes(Join(p.Modulus, p.Exponent, p.P, p.Q, p.DP, p.DQ, p.InverseQ, p.D)));

            var cipher = publicKey.Encrypt(Encoding.UTF8.GetBytes("blob"), RSAEncryptionPadding.OaepSHA1);

            Assert.Equal("blob", Encoding.UTF8.GetString(privateKey.Decrypt(cipher, RSAEncryptionPadding.OaepSHA1)));
            // A modulus alone, one part, is rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Encryption.RSACngCreate(Encoding.UTF8.GetBytes(Join(p.Modulus))));
        }
    }
}
