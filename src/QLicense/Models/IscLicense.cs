using System;

namespace QLicense.Models
{
    /// <summary>
    /// Сведения о лицензии
    /// </summary>
    public class IscLicense
    {
        public string AppName { get; set; }
        /// <summary>
        /// Аппаратный идентификатор ПК (индивидуальная лицензия)
        /// </summary>
        public string UID { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Метаданные лицензии (JSON, см. LicenceMetadata)
        /// </summary>
        public string Code { get; set; }
        public LicenceTypes LicenseType { get; set; }
        /// <summary>
        /// Уровень лицензии
        /// </summary>
        public int ChallengeCodeType { get; set; }
        public DateTime? ValidUntil { get; set; }
        /// <summary>
        /// Состояние - Undefined до вызова DoExtraValidation
        /// </summary>
        public LicenceStatus Status { get; private set; }

        /// <summary>
        /// Проверка срока действия и привязки индивидуальной лицензии к ПК
        /// </summary>
        public void DoExtraValidation()
        {
            // Expiry is checked first, so an expired licence for another PC reports Expired.
            // ValidUntil is compared with local time, and null means no end date. Common licences
            // skip the PC check.
            if (ValidUntil.HasValue && ValidUntil.Value < DateTime.Now)
                Status = LicenceStatus.Expired;
            else if (LicenseType == LicenceTypes.Individual && UID != LicenceHandler.GenerateUID(AppName))
                Status = LicenceStatus.Invalid;
            else
                Status = LicenceStatus.Valid;
        }
    }
}
