/*
 * Tests how UserFileContainer loads containers written by TestKeys.WriteContainer. It covers a
 * common file encrypted for a user certificate and carrying files, individual licences encrypted
 * for a raw RSA key, rejection on a foreign issuer signature, decryption failure for the wrong
 * recipient, statuses from DoExtraValidation and metadata lookup. Each test gets its own temporary
 * directory, a fresh issuer certificate with its private key and a fresh user key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QLicense.Models;
using QLicense.CryproServices;
using Xunit;

namespace QLicense.Tests
{
    public class UserFileContainerTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly X509Certificate2 issuer = TestKeys.CreateCertificate("issuer");
        /// <summary>
        /// WriteLicence encrypts for this key and ReadLicence decrypts with it, so both helpers
        /// must use the same instance.
        /// </summary>
        private readonly RSA userKey = RSA.Create(2048);

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The signer is a parameter so one test can sign with a foreign issuer; each test writes
        /// to the same file name inside its own directory.
        /// </summary>
        private string WriteLicence(RSA signer, DateTime? validUntil, string uid)
        {
            string fileName = Path.Combine(dir, "license.lic");
            // The anonymous object's property names must match the keys the loader reads from the
            // parsed JSON, LicenseInfo and FilesModelList; an empty array comes back as an empty
            // list.
            TestKeys.WriteContainer(fileName, userKey, signer, new
            {
                LicenseInfo = new IscLicense
                {
                    AppName = "LicenseFileLoader",
                    UID = uid,
                    LicenseType = LicenceTypes.Individual,
                    ChallengeCodeType = 2,
                    ValidUntil = validUntil
                },
                FilesModelList = new FileModel[0]
            });
            return fileName;
        }

        private UserFileContainer ReadLicence(string fileName)
        {
            // Signature checking needs only the issuer's public key, so the reader receives a
            // public-only copy.
            var container = new UserFileContainer(userKey, TestKeys.PublicOnly(issuer));
            container.LoadLicenceFile(fileName);
            return container;
        }

        [Fact]
        public void CommonFile_ForTheUserCertificate_CarriesItsFiles()
        {
            var user = TestKeys.CreateCertificate("user");
            string commonFileName = Path.Combine(dir, "common");
            // The container is encrypted for the certificate's public key and read with the full
            // certificate, whose private key recovers the AES key.
            TestKeys.WriteContainer(commonFileName, user.GetRSAPublicKey(), issuer.GetRSAPrivateKey(), new
            {
                LicenseInfo = new IscLicense { AppName = "LicenseFileLoader", LicenseType = LicenceTypes.Common },
                FilesModelList = new[]
                {
                    new FileModel { FileName = "program.exe", RunFromMemory = true, Data = new byte[] { 1, 2, 3 } },
                    new FileModel { FileName = "program.dll", EnableFileRewrite = true, Data = new byte[] { 4, 5 } }
                }
            });

            var container = new UserFileContainer(user, TestKeys.PublicOnly(issuer));
            container.LoadLicenceFile(commonFileName);
            // A common licence with no ValidUntil skips the expiry and UID checks, so it ends up
            // Valid.
            container.LicenseInfo.DoExtraValidation();

            Assert.Equal(LicenceStatus.Valid, container.LicenseInfo.Status);
            Assert.Equal(2, container.FileCount);
            Assert.True(container.FilesModelList.Find(f => f.RunFromMemory && f.FileName.Contains(".exe")) != null);
            Assert.Equal(new byte[] { 4, 5 }, container.GetFileData("program.dll"));

            // Writing the unpacked bytes to disk and hashing the file gives the same MD5 as
            // hashing the bytes directly.
            string unpacked = Path.Combine(dir, "program.exe");
            File.WriteAllBytes(unpacked, container.GetFileData("program.exe"));
            Assert.Equal(MD5Provider.GetMD5HashString(unpacked), MD5Provider.GetMD5HashString(container.GetFileData("program.exe")));
        }

        [Fact]
        public void IndividualLicence_WithThisPcUid_IsValid()
        {
            var container = ReadLicence(WriteLicence(issuer.GetRSAPrivateKey(), DateTime.Now.AddDays(30), LicenceHandler.GenerateUID("LicenseFileLoader")));

            // Loading alone leaves Status at Undefined; only DoExtraValidation sets it.
            Assert.Equal(LicenceStatus.Undefined, container.LicenseInfo.Status);
            container.LicenseInfo.DoExtraValidation();
            Assert.Equal(LicenceStatus.Valid, container.LicenseInfo.Status);
            Assert.Equal(2, container.LicenseInfo.ChallengeCodeType);
        }

        [Fact]
        public void Licence_SignedByAnotherIssuer_IsRejected()
        {
            // The signature is checked before any decryption, so a foreign signer throws
            // InvalidLicenceException even though the recipient key is correct.
            string fileName = WriteLicence(TestKeys.CreateCertificate("other issuer").GetRSAPrivateKey(), null, LicenceHandler.GenerateUID("LicenseFileLoader"));

            Assert.Throws<InvalidLicenceException>(() => ReadLicence(fileName));
        }

        [Fact]
        public void Licence_ForAnotherUserKey_FailsToDecrypt()
        {
            string fileName = WriteLicence(issuer.GetRSAPrivateKey(), null, LicenceHandler.GenerateUID("LicenseFileLoader"));
            // The issuer signature still verifies, but the random key cannot OAEP-decrypt the AES
            // key, so a CryptographicException escapes.
            var container = new UserFileContainer(RSA.Create(2048), TestKeys.PublicOnly(issuer));

            Assert.ThrowsAny<CryptographicException>(() => container.LoadLicenceFile(fileName));
        }

        /// <summary>
        /// The -1 case has ValidUntil in the past, and expiry is checked before the UID, so it is
        /// Expired. The 30 case passes the date check but its UID hashes another name, so it is
        /// Invalid.
        /// </summary>
        [Theory]
        [InlineData(-1, "LicenseFileLoader", LicenceStatus.Expired)]
        [InlineData(30, "AnotherProgram", LicenceStatus.Invalid)]
        public void IndividualLicence_ExpiredOrForAnotherPc_IsNotValid(int validDays, string uidApplication, LicenceStatus expected)
        {
            var container = ReadLicence(WriteLicence(issuer.GetRSAPrivateKey(), DateTime.Now.AddDays(validDays), LicenceHandler.GenerateUID(uidApplication)));

            container.LicenseInfo.DoExtraValidation();

            Assert.Equal(expected, container.LicenseInfo.Status);
        }

        [Fact]
        public void LicenceMetadata_GivesEachValue_AndNullForAMissingKey()
        {
            var metadata = new LicenceMetadata("{\"LicenceHashString\": \"abc\", \"UserId\": \"7\"}");

            Assert.Equal("abc", metadata[LicenceMetadataKeys.LICENCE_HASH_STRING]);
            Assert.Equal("7", metadata[LicenceMetadataKeys.USER_ID]);
            Assert.Null(metadata[LicenceMetadataKeys.HARDWARE_INFO]);
            // Empty code produces an empty dictionary, so any key reads as null, as does a key
            // missing from parsed JSON.
            Assert.Null(new LicenceMetadata("")[LicenceMetadataKeys.USER_ID]);
        }
    }
}
