using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QLicense.CryproServices
{
    /// <summary>
    /// Криптопровайдер RSA: шифрование, расшифровка и подпись ключом сертификата
    /// </summary>
    public class RSAcsprovider
    {
        /// <summary>
        /// Every operation uses this one key. Encrypt and verify need only the public part; decrypt
        /// and sign need the private part.
        /// </summary>
        private readonly RSA rsa;

        /// <summary>
        /// Конструктор - закрытый ключ сертификата, если он есть, иначе открытый
        /// </summary>
        /// <param name="certificate">Сертификат</param>
        public RSAcsprovider(X509Certificate2 certificate)
        {
            // With only a public key, DecryptData and GetSignature throw. A certificate whose key
            // is not RSA yields null here.
            rsa = certificate.HasPrivateKey ? certificate.GetRSAPrivateKey() : certificate.GetRSAPublicKey();
        }

        /// <summary>
        /// Конструктор - готовый ключ RSA (ключ пользователя)
        /// </summary>
        /// <param name="rsa">Ключ RSA</param>
        public RSAcsprovider(RSA rsa)
        {
            this.rsa = rsa;
        }

        #region Шифрование
        /// <summary>
        /// Шифрование открытым ключом (OAEP SHA-1)
        /// </summary>
        /// <param name="data">Исходные данные</param>
        /// <returns>Зашифрованные данные</returns>
        public byte[] EncryptData(byte[] data)
        {
            // OAEP with SHA-1 limits plaintext to the key size minus 42 bytes. For a 2048-bit key
            // that is 214 bytes, enough for a 48-byte AES key and IV.
            return rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1);
        }

        /// <summary>
        /// Расшифровка закрытым ключом (OAEP SHA-1)
        /// </summary>
        /// <param name="data">Зашифрованные данные</param>
        /// <returns>Исходные данные</returns>
        public byte[] DecryptData(byte[] data)
        {
            return rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA1);
        }
        #endregion

        #region Подпись
        /// <summary>
        /// Подпись данных закрытым ключом (SHA-256, PKCS#1 v1.5)
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Подпись</returns>
        public byte[] GetSignature(byte[] data)
        {
            // The hash and padding must match VerifySignature and the issuer's writer, or
            // signatures never verify.
            return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Проверка подписи открытым ключом (SHA-256, PKCS#1 v1.5)
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="signature">Подпись</param>
        /// <returns>Подпись верна</returns>
        public bool VerifySignature(byte[] data, byte[] signature)
        {
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        #endregion

        /// <summary>
        /// Чтение ключа пользователя (XML RSAKeyValue с закрытой частью) из файла
        /// </summary>
        /// <param name="fileName">Файл ключа</param>
        /// <returns>Параметры ключа, включая закрытую часть</returns>
        public static RSAParameters LoadRsaKeyParametersFromFile(string fileName)
        {
            // A missing file throws FileNotFoundException here.
            string keyXml = File.ReadAllText(fileName);
            using (RSA keyRsa = RSA.Create())
            {
                // The XML must hold the private parts, because ExportParameters(true) throws for a
                // public-only key.
                keyRsa.FromXmlString(keyXml);
                // The returned parameters are used after this key object is disposed, for example
                // with RSA.Create(parameters).
                return keyRsa.ExportParameters(true);
            }
        }
    }
}
