using System.Collections.Generic;
using Newtonsoft.Json;

namespace QLicense.Models
{
    /// <summary>
    /// Ключи метаданных лицензии
    /// </summary>
    public static class LicenceMetadataKeys
    {
        public const string LICENCE_HASH_STRING = "LicenceHashString";
        public const string LICENCE_PACKED_FOOTPRINT = "LicencePackedFootprint";
        public const string HARDWARE_INFO = "HardwareInfo";
        public const string USER_ID = "UserId";
    }

    /// <summary>
    /// Метаданные лицензии - объект JSON со строковыми значениями из поля Code
    /// </summary>
    public class LicenceMetadata
    {
        private readonly Dictionary<string, string> values;

        public LicenceMetadata(string code)
        {
            // Null or empty code gives no keys. Otherwise the JSON must be an object whose values
            // read as strings, for example {"UserId": "7"}.
            values = string.IsNullOrEmpty(code)
                ? new Dictionary<string, string>()
                : JsonConvert.DeserializeObject<Dictionary<string, string>>(code);
        }

        /// <summary>
        /// Значение по ключу, null если ключа нет
        /// </summary>
        /// <param name="key">Ключ</param>
        public string this[string key]
        {
            get
            {
                // A missing key leaves value null instead of throwing KeyNotFoundException. A null
                // key still throws.
                values.TryGetValue(key, out string value);
                return value;
            }
        }
    }
}
