namespace QLicense
{
    /// <summary>
    /// Состояние лицензии после проверки
    /// </summary>
    public enum LicenceStatus
    {
        /// <summary>
        /// Default value, kept until DoExtraValidation sets another.
        /// </summary>
        Undefined,
        Valid,
        Invalid,
        Expired
    }

    /// <summary>
    /// Тип лицензии: общая или индивидуальная (привязана к ПК)
    /// </summary>
    public enum LicenceTypes
    {
        Common,
        Individual
    }
}
