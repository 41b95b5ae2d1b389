/*
 * Runs xUnit tests over the crypto helpers. They open the certificates embedded in the program
 * assembly, round-trip an AES key sent under RSA together with a signature, show that decrypting
 * under the wrong RSA key fails, load an XML user key, check that the hardware UID is stable and
 * check that the MD5 file and byte overloads agree. Tests that write files use a private temporary
 * directory that is removed afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QLicense.CryproServices;
using Xunit;

namespace QLicense.Tests
{
    public class CryptoServicesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh temporary
        /// directory, deleted recursively in Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static byte[] ReadProgramResource(string name)
        {
            using (var stream = new MemoryStream())
            {
                // Loads the program assembly by file name from the test output directory and
                // copies one manifest resource; an unknown resource name makes
                // GetManifestResourceStream return null, so CopyTo then throws.
                Assembly.LoadFrom("LicenseFileLoader.exe").GetManifestResourceStream(name).CopyTo(stream);
                return stream.ToArray();
            }
        }

        [Fact]
        public void EmbeddedCertificates_OpenAsTheProgramLoadsThem_AndKeepTheListFileReadable()
        {
            var user = X509CertificateLoader.LoadPkcs12(ReadProgramResource("LicenseFileLoader.crt.UserPrivateCert"),
                "CERT_PASSWORD_PLACEHOLDER", X509KeyStorageFlags.Exportable);
            var issuer = X509CertificateLoader.LoadCertificate(ReadProgramResource("LicenseFileLoader.crt.IssuerPublicCert"));

            // The user certificate carries a private key and the issuer certificate only the
            // public part, so RSAcsprovider picks the private key for the first and the public key
            // for the second.
            Assert.True(user.HasPrivateKey);
            Assert.False(issuer.HasPrivateKey);

            // With the private key loaded, one provider can both encrypt and decrypt, so the
            // file-name line round-trips.
            var rsa = new RSAcsprovider(user);
            byte[] line = rsa.EncryptData(Encoding.UTF8.GetBytes("program.exe"));
            Assert.Equal("program.exe", Encoding.UTF8.GetString(rsa.DecryptData(line)));
        }

        [Fact]
        public void RequestString_KeyComesBackForTheIssuer_AndSignatureVerifiesOnlyUnchangedData()
        {
            var issuer = TestKeys.CreateCertificate("issuer");
            var user = TestKeys.CreateCertificate("user");
            var cspDat = new AEScsprovider();
            byte[] cspDatIV = Encoding.UTF8.GetBytes("IV_SEED_PLACEHOLDER");
            // The seed bytes are truncated or zero-padded to the IV length, 16 bytes for AES;
            // swapping the IV after construction works because Transform reads Key and IV on every
            // call.
            Array.Resize(ref cspDatIV, cspDat.IV.Length);
            cspDat.IV = cspDatIV;

            byte[] content = cspDat.EncryptData(Encoding.UTF8.GetBytes(LicenceHandler.GenerateUID("LicenseFileLoader")));
            // Only the AES key travels under the issuer's public key; the IV is not sent and both
            // sides must already share it.
            byte[] datKeyFile = new RSAcsprovider(TestKeys.PublicOnly(issuer)).EncryptData(cspDat.Key);
            byte[] signature = new RSAcsprovider(user).GetSignature(content);

            // The issuer certificate from CreateCertificate still holds its private key, so OAEP
            // decryption gives back the 32-byte AES key.
            var received = new AEScsprovider { Key = new RSAcsprovider(issuer).DecryptData(datKeyFile), IV = cspDatIV };
            Assert.Equal(LicenceHandler.GenerateUID("LicenseFileLoader"), Encoding.UTF8.GetString(received.DecryptData(content)));

            var userPublic = new RSAcsprovider(TestKeys.PublicOnly(user));
            Assert.True(userPublic.VerifySignature(content, signature));
            // Flipping the lowest bit of the first ciphertext byte changes the SHA-256 digest, so
            // the unchanged signature no longer verifies.
            content[0] ^= 1;
            Assert.False(userPublic.VerifySignature(content, signature));
        }

        [Fact]
        public void ListFile_DecryptedWithAnotherCertificate_Throws()
        {
            byte[] line = new RSAcsprovider(TestKeys.CreateCertificate("user")).EncryptData(Encoding.UTF8.GetBytes("program.exe"));

            // OAEP decryption under a different private key throws a CryptographicException;
            // ThrowsAny also accepts derived exception types.
            Assert.ThrowsAny<CryptographicException>(() => new RSAcsprovider(TestKeys.CreateCertificate("other")).DecryptData(line));
        }

        [Fact]
        public void UserKey_XmlFile_GivesAPrivateKey_MissingFileThrows()
        {
            using (RSA key = RSA.Create(2048))
            {
                string keyFileName = Path.Combine(dir, "mxKey");
                File.WriteAllText(keyFileName, key.ToXmlString(true));
                byte[] encrypted = key.Encrypt(new byte[] { 1, 2, 3 }, RSAEncryptionPadding.OaepSHA1);

                // The exported parameters include the private part, so the rebuilt key can decrypt
                // what the original encrypted.
                var alternativeRSA = RSA.Create(RSAcsprovider.LoadRsaKeyParametersFromFile(keyFileName));

                Assert.Equal(new byte[] { 1, 2, 3 }, alternativeRSA.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA1));
                // File.ReadAllText throws before any RSA object is created, so a missing key file
                // surfaces as FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => RSAcsprovider.LoadRsaKeyParametersFromFile(Path.Combine(dir, "none")));
            }
        }

        [Fact]
        public void GenerateUID_IsStableForOneName_AndDiffersForAnother()
        {
            // The machine facts hashed alongside the name do not change within one run, so equal
            // names give equal SHA-256 strings and another name changes the hash input.
            Assert.Equal(LicenceHandler.GenerateUID("LicenseFileLoader"), LicenceHandler.GenerateUID("LicenseFileLoader"));
            Assert.NotEqual(LicenceHandler.GenerateUID("LicenseFileLoader"), LicenceHandler.GenerateUID("Other"));
        }

        [Fact]
        public void MD5Provider_FileAndItsBytesMatch_ChangedBytesDiffer()
        {
            byte[] data = { 1, 2, 3, 4 };
            string fileName = Path.Combine(dir, "program.exe");
            File.WriteAllBytes(fileName, data);

            Assert.Equal(MD5Provider.GetMD5HashString(data), MD5Provider.GetMD5HashString(fileName));
            // The file overload reads all bytes and delegates to the byte overload, so both give
            // the same hex; changing the last byte from 4 to 5 changes the hash.
            Assert.NotEqual(MD5Provider.GetMD5HashString(data), MD5Provider.GetMD5HashString(new byte[] { 1, 2, 3, 5 }));
        }
    }
}
