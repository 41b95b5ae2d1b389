using System;
using System.IO;
using System.Security.Cryptography;

namespace QLicense.CryproServices
{
    /// <summary>
    /// Хэш MD5 файлов и данных (строка hex в нижнем регистре)
    /// </summary>
    public static class MD5Provider
    {
        /// <summary>
        /// Хэш MD5 содержимого файла
        /// </summary>
        /// <param name="fileName">Файл</param>
        /// <returns>Строка хэша</returns>
        public static string GetMD5HashString(string fileName)
        {
            // Reads the whole file into memory, so a file and its bytes give the same string.
            return GetMD5HashString(File.ReadAllBytes(fileName));
        }

        /// <summary>
        /// Хэш MD5 данных
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Строка хэша</returns>
        public static string GetMD5HashString(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Hex pairs are joined without dashes and lowercased, so 16 hash bytes give a
                // 32-character string.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
