/*
 * Carries the fields of a licence update request body as plain settable properties: hardware info,
 * licence hash and footprint strings, UID, user details and a tick-count timestamp.
 */
namespace QLicense.Models
{
    /// <summary>
    /// Тело запроса обновления лицензии
    /// </summary>
    public class SoftwareRequestContent
    {
        public string HardwareInfo { get; set; }
        public string LicenceHashString { get; set; }
        public string LicencePackageFootprint { get; set; }
        public string UID { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public int UserId { get; set; }
        public long UtcTimestampTicks { get; set; }
    }
}
