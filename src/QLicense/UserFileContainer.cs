using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using QLicense.CryproServices;
using QLicense.Models;

namespace QLicense
{
    /// <summary>
    /// Контейнер лицензии: сведения о лицензии и переносимые файлы, зашифрованные для получателя и подписанные издателем
    /// </summary>
    public class UserFileContainer
    {
        /// <summary>
        /// Decrypts the AES key and IV, so it needs the recipient's private key.
        /// </summary>
        private readonly RSAcsprovider recipientCsp;
        /// <summary>
        /// Only verifies signatures, so the issuer's public certificate is enough.
        /// </summary>
        private readonly RSAcsprovider issuerCsp;

        public IscLicense LicenseInfo { get; private set; }
        /// <summary>
        /// Starts empty, so FileCount and GetFileData work before any file is loaded.
        /// </summary>
        public List<FileModel> FilesModelList { get; private set; } = new List<FileModel>();
        public int FileCount => FilesModelList.Count;

        /// <summary>
        /// Конструктор - общий файл, зашифрованный для сертификата пользователя
        /// </summary>
        /// <param name="userCertificate">Сертификат пользователя с закрытым ключом</param>
        /// <param name="issuerCertificate">Открытый сертификат издателя</param>
        public UserFileContainer(X509Certificate2 userCertificate, X509Certificate2 issuerCertificate)
        {
            recipientCsp = new RSAcsprovider(userCertificate);
            issuerCsp = new RSAcsprovider(issuerCertificate);
        }

        /// <summary>
        /// Конструктор - индивидуальная лицензия, зашифрованная для ключа пользователя
        /// </summary>
        /// <param name="userKey">Ключ пользователя</param>
        /// <param name="issuerCertificate">Открытый сертификат издателя</param>
        public UserFileContainer(RSA userKey, X509Certificate2 issuerCertificate)
        {
            recipientCsp = new RSAcsprovider(userKey);
            issuerCsp = new RSAcsprovider(issuerCertificate);
        }

        /// <summary>
        /// Чтение файла лицензии: проверка подписи издателя и расшифровка содержимого
        /// </summary>
        /// <param name="fileName">Файл лицензии</param>
        public void LoadLicenceFile(string fileName)
        {
            byte[] content = File.ReadAllBytes(fileName);
            byte[] encryptedKey;
            byte[] encryptedPayload;
            int signedLength;

            // Layout: Int32 key length, encrypted key, Int32 payload length, encrypted payload,
            // then the signature up to the end of the file. The lengths are little-endian, as
            // BinaryWriter writes them.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(content)))
            {
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // truncated file reaches the signature check with a short or empty signature.
                encryptedKey = reader.ReadBytes(reader.ReadInt32());
                encryptedPayload = reader.ReadBytes(reader.ReadInt32());
                // Everything read so far is what the issuer signed; the rest is the signature.
                signedLength = (int)reader.BaseStream.Position;
            }

            byte[] signature = content.Skip(signedLength).ToArray();
            // The signature is checked before any decryption, so a file from another issuer is
            // rejected without using the recipient key.
            if (!issuerCsp.VerifySignature(content.Take(signedLength).ToArray(), signature))
                throw new InvalidLicenceException("Licence signature is not confirmed by the issuer");

            #region Расшифровка: ключ AES (32 байта) и вектор (16 байт), затем содержимое
            // The decrypted block is 48 bytes: a 32-byte key, then a 16-byte IV. A different
            // recipient key throws CryptographicException here.
            byte[] keyAndIV = recipientCsp.DecryptData(encryptedKey);
            AEScsprovider aes = new AEScsprovider
            {
                Key = keyAndIV.Take(32).ToArray(),
                IV = keyAndIV.Skip(32).ToArray()
            };
            // The payload is UTF-8 JSON with LicenseInfo and FilesModelList properties.
            JObject payload = JObject.Parse(Encoding.UTF8.GetString(aes.DecryptData(encryptedPayload)));
            #endregion

            // A missing LicenseInfo leaves null. A missing file list becomes an empty list.
            LicenseInfo = payload["LicenseInfo"]?.ToObject<IscLicense>();
            FilesModelList = payload["FilesModelList"]?.ToObject<List<FileModel>>() ?? new List<FileModel>();
        }

        /// <summary>
        /// Содержимое переносимого файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Данные файла</returns>
        public byte[] GetFileData(string fileName)
        {
            // Returns null when no file has that name; otherwise the first exact match.
            return FilesModelList.Find(f => f.FileName == fileName)?.Data;
        }
    }
}
