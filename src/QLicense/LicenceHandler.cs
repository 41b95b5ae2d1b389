using System;
using System.Security.Cryptography;
using System.Text;

namespace QLicense
{
    /// <summary>
    /// Аппаратный идентификатор и сведения о ПК
    /// </summary>
    public static class LicenceHandler
    {
        /// <summary>
        /// Аппаратный идентификатор ПК для программы (SHA-256, hex)
        /// </summary>
        /// <param name="applicationName">Шифр программы</param>
        /// <returns>Строка с аппаратным идентификатором</returns>
        public static string GenerateUID(string applicationName)
        {
            // Every part feeds the hash. A renamed machine, a different processor count or an OS
            // update gives a new UID, so individual licences stop matching.
            string source = string.Join("|",
                applicationName,
                Environment.MachineName,
                Environment.ProcessorCount,
                Environment.OSVersion.VersionString,
                Environment.Is64BitOperatingSystem);

            using (SHA256 sha = SHA256.Create())
            {
                // 32 hash bytes give 64 uppercase hex characters. Unlike MD5Provider the case is
                // not lowered, so compare UIDs exactly as generated.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "");
            }
        }

        /// <summary>
        /// Сведения о пользователе и ПК
        /// </summary>
        /// <returns>Строка сведений</returns>
        public static string GetUserPcInfo()
        {
            return $"User: {Environment.UserName}; Machine: {Environment.MachineName}; " +
                $"OS: {Environment.OSVersion.VersionString}; Processors: {Environment.ProcessorCount}";
        }
    }
}
