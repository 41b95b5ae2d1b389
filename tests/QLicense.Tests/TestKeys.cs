/*
 * Builds self-signed test certificates and writes licence container files in the byte layout that
 * UserFileContainer.LoadLicenceFile reads back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace QLicense.Tests
{
    /// <summary>
    /// Сертификаты и ключи тестов; запись контейнера так, как его пишет программа издателя
    /// </summary>
    internal static class TestKeys
    {
        public static X509Certificate2 CreateCertificate(string name)
        {
            // Each call makes a new 2048-bit key; validity begins a day back so the certificate is
            // already valid when used.
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        public static X509Certificate2 PublicOnly(X509Certificate2 certificate)
        {
            // Reloading from RawData keeps only the DER certificate and drops the private key, so
            // RSAcsprovider falls back to the public key.
            return X509CertificateLoader.LoadCertificate(certificate.RawData);
        }

        /// <summary>
        /// Ключ AES и IV, зашифрованные для получателя; содержимое (JSON) под AES; подпись издателя всего предыдущего
        /// </summary>
        public static void WriteContainer(string fileName, RSA recipient, RSA issuer, object payload)
        {
            using (Aes aes = Aes.Create())
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Aes.Create defaults to a 32-byte key, CBC and PKCS7, so key plus 16-byte IV
                // gives 48 bytes, matching the loader's Take(32) and Skip(32) split.
                byte[] key = recipient.Encrypt(aes.Key.Concat(aes.IV).ToArray(), RSAEncryptionPadding.OaepSHA1);
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
                byte[] data = aes.CreateEncryptor().TransformFinalBlock(json, 0, json.Length);
                // Layout: Int32 length and key, Int32 length and ciphertext, then the issuer
                // signature over all bytes written so far, appended without a length so the reader
                // takes the remainder.
                writer.Write(key.Length);
                writer.Write(key);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Write(issuer.SignData(stream.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                File.WriteAllBytes(fileName, stream.ToArray());
            }
        }
    }
}
