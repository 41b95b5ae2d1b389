using System.Security.Cryptography;

namespace QLicense.CryproServices
{
    /// <summary>
    /// Криптопровайдер AES-256 (CBC, PKCS7)
    /// </summary>
    public class AEScsprovider
    {
        /// <summary>
        /// Ключ AES
        /// </summary>
        public byte[] Key { get; set; }

        /// <summary>
        /// Вектор инициализации
        /// </summary>
        public byte[] IV { get; set; }

        /// <summary>
        /// Конструктор - новый случайный ключ и вектор инициализации
        /// </summary>
        public AEScsprovider()
        {
            // Aes.Create supplies a random key and a 16-byte IV, the AES block size.
            using (Aes aes = Aes.Create())
            {
                // Setting KeySize discards the current key, so reading Key next gives a new random
                // 32-byte key.
                aes.KeySize = 256;
                Key = aes.Key;
                IV = aes.IV;
            }
        }

        /// <summary>
        /// Шифрование данных
        /// </summary>
        /// <param name="data">Исходные данные</param>
        /// <returns>Зашифрованные данные</returns>
        public byte[] EncryptData(byte[] data)
        {
            return Transform(data, true);
        }

        /// <summary>
        /// Расшифровка данных
        /// </summary>
        /// <param name="data">Зашифрованные данные</param>
        /// <returns>Исходные данные</returns>
        public byte[] DecryptData(byte[] data)
        {
            return Transform(data, false);
        }

        /// <summary>
        /// Each call builds a new Aes from Key and IV. Key must be 16, 24 or 32 bytes and IV 16
        /// bytes, or the assignment throws.
        /// </summary>
        private byte[] Transform(byte[] data, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Key;
                aes.IV = IV;
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    // The whole input is handled in one call. Encryption always adds 1 to 16
                    // padding bytes: 11 bytes become 16, and 16 bytes become 32.
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
