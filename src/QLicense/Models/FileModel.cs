namespace QLicense.Models
{
    /// <summary>
    /// Файл, переносимый в контейнере лицензии
    /// </summary>
    public class FileModel
    {
        /// <summary>
        /// Key for GetFileData, compared exactly and case-sensitively. If names repeat, the first
        /// one wins.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Запускаемый файл программы
        /// </summary>
        public bool RunFromMemory { get; set; }
        /// <summary>
        /// Запускается и без лицензии
        /// </summary>
        public bool RunIfNotLicensed { get; set; }
        /// <summary>
        /// Разрешена перезапись изменённого файла
        /// </summary>
        public bool EnableFileRewrite { get; set; }
        /// <summary>
        /// The whole file content, held in memory after loading.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
