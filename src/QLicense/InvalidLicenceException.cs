using System;

namespace QLicense
{
    /// <summary>
    /// Неверная лицензия: подпись издателя не подтверждена или проверка не пройдена
    /// </summary>
    public class InvalidLicenceException : Exception
    {
        /// <summary>
        /// Default message. LoadLicenceFile uses its own message when the issuer signature fails.
        /// </summary>
        public InvalidLicenceException()
            : base("Invalid licence")
        {
        }

        public InvalidLicenceException(string message)
            : base(message)
        {
        }
    }
}
