/*
 * Starts the program under a license check. It resolves file paths beside the executable and in
 * the user's roaming application-data folder, loads the embedded certificates and the user RSA
 * key, then reads and validates two license containers: a common one and an individual one. Any
 * failure deletes previously unpacked files together with the license and key files, and opens the
 * activation window instead. On success it writes the files carried by the containers into the
 * working directory, tracking them in an encrypted list file so they can be removed later. It then
 * posts an update request and starts and awaits the first executable flagged to run from memory.
 * The static fields are state set in Main: InitCsp must run before any read, and ClearMemory
 * resets most of them before a window opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

using QLicense;
using QLicense.CryproServices;
using QLicense.Models;

using Newtonsoft.Json;

using System.Net.Http;

using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

using System.Diagnostics;
using System.Security;

namespace LicenseUserSide
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The user certificate's private key is used for the common container and for the list
        /// file. The issuer certificate is passed to both containers. alternativeUserRSA is the
        /// imported per-user key used for the individual container.
        /// </summary>
        private static X509Certificate2 x509UserPrivateCertificate;
        private static X509Certificate2 x509IssuerPublicCertificate;
        private static RSA alternativeUserRSA;

        /// <summary>
        /// workDirectory, commonFileName and listFileName are absolute paths next to the running
        /// assembly. Each file name stored in the list is combined with workDirectory.
        /// </summary>
        private static string workDirectory;
        private static string commonFileName;
        private static string listFileName;
        private static string licenseFileName;
        /// <summary>
        /// Points into the roaming "Isc" folder, which the activation form creates. These files
        /// survive a reinstall of the program directory, but ClearLicFileList deletes them.
        /// </summary>
        private static string licenseLevelFile;
        private static string keyFileName;

        /// <summary>
        /// errorLogFile and updatingHostAddressFileName are not reset by ClearMemory, so logging
        /// still works after a window has been opened.
        /// </summary>
        private static string updatingHostAddressFileName;
        private static string errorLogFile;

        [STAThread]
        public static void Main()
        {
            #region Пути 
            workDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            commonFileName = System.IO.Path.Combine(workDirectory, "common");
            listFileName = System.IO.Path.Combine(workDirectory, "list");
            licenseFileName = System.IO.Path.Combine(workDirectory, "license.lic");
            updatingHostAddressFileName = System.IO.Path.Combine(workDirectory, "updatehost.info");
            errorLogFile = System.IO.Path.Combine(workDirectory, "log.txt");

            string applicationDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string programDataDirectory = System.IO.Path.Combine(applicationDataDirectory, "Isc");
            keyFileName = System.IO.Path.Combine(programDataDirectory, "mxKey");
            licenseLevelFile = System.IO.Path.Combine(programDataDirectory, "isc.dat");
            #endregion

            // Runs before the existence check so that ClearLicFileList, on every path below, can
            // decrypt the list file with the user certificate.
            InitCsp();

            #region Если нет ключа - только окно активации
            // With no license file or no imported key there is nothing to verify, so leftovers are
            // purged and activation is offered.
            if (!File.Exists(licenseFileName) || !File.Exists(keyFileName))
            {
                // Must run before RunActivationWindow, because that method calls ClearMemory,
                // which nulls the certificate and paths this cleanup needs.
                ClearLicFileList();
                RunActivationWindow();
                return;
            }
            #endregion

            #region Чтение лицензий
            UserFileContainer fileContainerCommon;
            try
            {
                // The common container is opened with the user certificate. The individual one
                // below is opened with the key imported from mxKey.
                fileContainerCommon = ReadFiles(commonFileName, true);
            }
            catch (InvalidLicenceException ex)
            {
                // Both catch branches react the same way and differ only in the log text.
                // InvalidLicenceException means the file loaded but its status was not Valid.
                LogEvents("Invalid licence exception (common)", ex);
                ClearLicFileList();
                RunActivationWindow();
                return;
            }
            catch(Exception ex)
            {
                LogEvents("Licence reading exception (common)", ex);
                ClearLicFileList();
                RunActivationWindow();
                return;
            }

            UserFileContainer fileContainerLicense;
            try
            {
                fileContainerLicense = ReadFiles(licenseFileName, false);
            }
            catch (InvalidLicenceException ex)
            {
                LogEvents("Invalid licence exception (individual)", ex);
                ClearLicFileList();
                RunActivationWindow();
                return;
            }
            catch(Exception ex)
            {
                LogEvents("Licence reading exception (individual)", ex);
                ClearLicFileList();
                RunActivationWindow();
                return;
            }

            if (fileContainerCommon == null)
            {
                LogEvents("Common licence file reading result is NULL");
                ClearLicFileList();
                RunActivationWindow();
                return;
            }
            if (fileContainerLicense == null)
            {
                LogEvents("Individual licence file reading result is NULL");
                ClearLicFileList();
                RunActivationWindow();
                return;
            }

            // Common files are unpacked before the individual license is checked further. If that
            // check fails later, ClearLicFileList removes them again, because they are now in the
            // list.
            ParseLicFiles(fileContainerCommon);
            var licenseInfo = fileContainerLicense.LicenseInfo;

            // Without license information in the individual container, the first common entry
            // marked RunIfNotLicensed is started; if there is none, activation is shown.
            if (licenseInfo == null)
            {
                ClearLicFileList();

                var file = fileContainerCommon.FilesModelList.Find(f => f.RunIfNotLicensed);
                if (file == null)
                    RunActivationWindow();
                else
                    Run(file.FileName);
                return;
            }

            // The expiry is compared with local time. A license without ValidUntil never expires
            // here.
            if (licenseInfo.ValidUntil.HasValue)
                if(licenseInfo.ValidUntil.Value < DateTime.Now)
                {
                    ClearLicFileList();
                    RunActivationWindow();
                    return;
                }
                

            // The individual container's files are unpacked only after the expiry check. The level
            // file is written here on first success, because it is written only for Individual
            // licenses.
            ParseLicFiles(fileContainerLicense);
            #endregion

            // Find returns the first entry that is flagged RunFromMemory and whose name contains
            // ".exe" anywhere. For example, "tool.exe.config" also matches.
            var focusedFileCommonFiles = fileContainerCommon
                .FilesModelList
                .Find(f => f.RunFromMemory && f.FileName.Contains(".exe"));

            var focusedFileLicensedFiles = fileContainerLicense
                .FilesModelList
                .Find(f => f.RunFromMemory && f.FileName.Contains(".exe"));

            // StartNew with an async lambda yields a Task<Task>. Unwrap gives a task that
            // completes when the request itself finishes, not when it first awaits.
            var updatingRequestTasker = Task
                .Factory
                .StartNew(async () => await SendUpdatingRequest(updatingHostAddressFileName, licenseInfo))
                .Unwrap();

            // Blocks the STA thread until the update attempt ends, so the program starts only
            // afterwards. Request errors are logged inside SendUpdatingRequest and not rethrown.
            updatingRequestTasker.Wait();

            // An executable from the common container takes precedence over one from the
            // individual container. If neither exists, Main simply returns.
            if (focusedFileCommonFiles != null)
                Run(focusedFileCommonFiles.FileName);
            else if(focusedFileLicensedFiles != null)
                Run(focusedFileLicensedFiles.FileName);
        }

        /// <summary>
        /// Reads the host address from a text file, builds a JSON body from license metadata and
        /// posts it. Every outcome, success or failure, is only logged. The HttpClient is disposed
        /// in finally, even on the early returns inside try.
        /// </summary>
        private static async Task SendUpdatingRequest(string updatingHostAddressFileName, IscLicense licenseInfo)
        {
            if(!File.Exists(updatingHostAddressFileName))
            {
                LogEvents("File with an update host not exists");
                return;
            }

            HttpClient httpClient = null;
            try
            {
                string hostAddress;
                // The whole file content is used as the address, including any trailing newline
                // the file may contain.
                hostAddress = File.ReadAllText(updatingHostAddressFileName);

                if (String.IsNullOrEmpty(hostAddress))
                {
                    LogEvents("Update host name is empty");
                    return;
                }

                try
                {
                    httpClient = new HttpClient { BaseAddress = new Uri(hostAddress) };
                }
                catch (Exception hcex)
                {
                    LogEvents("Web cloud connection error", hcex);
                    return;
                }

                // The metadata is parsed from the license's Code string. The four values taken
                // from it are what the server receives alongside UID and user name.
                LicenceMetadata metadata = new LicenceMetadata(licenseInfo.Code);
                string licenceHashString = metadata[LicenceMetadataKeys.LICENCE_HASH_STRING];
                string licencePackageFootprint = metadata[LicenceMetadataKeys.LICENCE_PACKED_FOOTPRINT];
                string hardwareInfo = metadata[LicenceMetadataKeys.HARDWARE_INFO];
                string userId = metadata[LicenceMetadataKeys.USER_ID];

                // An empty user id becomes 0. A non-numeric one makes Convert.ToInt32 throw a
                // FormatException, which the outer catch logs, and the request is then not sent.
                SoftwareRequestContent content = new SoftwareRequestContent
                {
                    HardwareInfo = hardwareInfo,
                    LicenceHashString = licenceHashString,
                    LicencePackageFootprint = licencePackageFootprint,
                    UID = licenseInfo.UID,
                    UserName = licenseInfo.UserName,
                    UserEmail = "",
                    UserId = String.IsNullOrEmpty(userId) ? 0 : Convert.ToInt32(userId),
                    UtcTimestampTicks = DateTime.UtcNow.Ticks
                };

                // Объект сообщения, наполняемый целевым адресом и телом запроса
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post,
                    new Uri($"api/LicenceUpdate?licenceHash={content.LicenceHashString}",
                    UriKind.Relative));

                // The license hash travels twice: in the query string and inside the JSON body.
                StringContent stringContent = new StringContent(
                    JsonConvert.SerializeObject(content),
                    System.Text.Encoding.UTF8,
                    "application/json");

                request.Content = stringContent;

                // Отправляем запрос
                var response = await httpClient.SendAsync(request);
                // Throws for any non-2xx status, so the body is logged only for successful
                // responses.
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadAsStringAsync();

                LogEvents("Licence updating request status: " + result);
            }
            catch(Exception ex)
            {
                LogEvents("Updating request sending error", ex);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Appends to log.txt beside the executable, creating it if missing. Each entry is a blank
        /// line, a local timestamp and the message. When an exception is given, it also writes the
        /// exception message, the stack trace if present, and at most two levels of inner-exception
        /// messages.
        /// </summary>
        private static void LogEvents(string message, Exception exceptionDetails = null)
        {
            using (StreamWriter logfile = System.IO.File.AppendText(errorLogFile))
            {
                logfile.WriteLine(string.Empty);
                logfile.WriteLine($"{DateTime.Now}: {message}");
                if (exceptionDetails != null)
                {
                    logfile.WriteLine($"Error: {exceptionDetails.Message}");
                    if(!String.IsNullOrEmpty(exceptionDetails.StackTrace))
                        logfile.WriteLine($"Stack trace: {exceptionDetails.StackTrace}");
                    if (exceptionDetails.InnerException != null)
                    {
                        logfile.WriteLine($"First inner exception: {exceptionDetails.InnerException.Message}");
                        if (exceptionDetails.InnerException.InnerException != null)
                        {
                            logfile.WriteLine($"Second inner exception: {exceptionDetails.InnerException.InnerException.Message}");
                        }
                    }
                }
                logfile.Close();
            }
        }
        /// <summary>
        /// Запуск файла
        /// </summary>
        /// <param name="fileName">Файл</param>
        private static void Run(string fileName)
        {
            // UseShellExecute is false, so the name is started directly as a process rather than
            // opened through a file association.
            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.CreateNoWindow = false;
            procStartInfo.UseShellExecute = false;
            procStartInfo.FileName = fileName;
            procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                // The launcher stays alive until the started program exits.
                using (var process = System.Diagnostics.Process.Start(procStartInfo))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // Builds the text shown to the user from the message and up to two inner-exception
                // levels, the same depth that LogEvents records.
                var errorInfo = $"Error:\n{ex.Message}";

                if (ex.InnerException != null)
                {
                    errorInfo += $"\nFirst inner exception: {ex.InnerException.Message}";

                    if (ex.InnerException.InnerException != null)
                    {
                        errorInfo += $"\nSecond inner exception: {ex.InnerException.InnerException.Message}";
                    }
                }

                // ShowMessageWindow blocks until the window closes. Logging still works after it,
                // because ClearMemory keeps errorLogFile.
                ShowMessageWindow(errorInfo);
                LogEvents("Software work", ex);
            }
        }
        /// <summary>
        /// Чтение списка файлов, которые были ранее скопированы
        /// </summary>
        /// <returns>Список файлов</returns>
        private static List<string> ReadExistingFileList()
        {
            // The list file holds an Int32 count, then for each entry an Int32 length and that
            // many RSA-encrypted UTF-8 bytes. Any read or decrypt error is swallowed, and the
            // entries read up to that point are returned.
            var resultList = new List<string>();

            //Выясняем, есть ли файл со списком файлов
            string lstFileName = System.IO.Path.Combine(workDirectory, listFileName);
            // listFileName is already absolute, so Path.Combine returns it unchanged.
            if (!File.Exists(lstFileName))
            {
                //Если такого файла нет - значит и существующих файлов нет, возвращаем пустой список
                return resultList;
            }

            //Если файл есть - то читаем его
            try
            {
                // Needs x509UserPrivateCertificate. After ClearMemory this construction fails, the
                // catch swallows it, and an empty list results.
                RSAcsprovider rsa = new RSAcsprovider(x509UserPrivateCertificate);

                FileStream fs = new FileStream(listFileName, FileMode.Open, FileAccess.Read);
                BinaryReader sr = new BinaryReader(fs);

                int linesCount = sr.ReadInt32();

                for (int i = 0; i < linesCount; i++)
                {
                    int decodedLineLen = sr.ReadInt32();
                    byte[] decodedLine = sr.ReadBytes(decodedLineLen);
                    decodedLine = rsa.DecryptData(decodedLine);

                    string line = System.Text.Encoding.UTF8.GetString(decodedLine);
                    resultList.Add(line);
                }

                sr.Close();
                fs.Close();
            }
            catch
            {
            }

            return resultList;
        }

        /// <summary>
        /// Сохранение перечня записанных файлов
        /// </summary>
        /// <param name="lstFiles">Список записанных файлов</param>
        /// 
        private static void SaveListOfExistingFiles(List<string> lstFiles)
        {
            // Writes the same layout that ReadExistingFileList reads. FileMode.Create truncates
            // any old list. Failures are silently ignored.
            try
            {
                RSAcsprovider rsa = new RSAcsprovider(x509UserPrivateCertificate);

                FileStream fs = new FileStream(listFileName, FileMode.Create);
                BinaryWriter sw = new BinaryWriter(fs);
                sw.Write(lstFiles.Count);
                foreach (string file in lstFiles)
                {
                    byte[] currLine = System.Text.Encoding.UTF8.GetBytes(file);
                    currLine = rsa.EncryptData(currLine);
                    sw.Write(currLine.Length);
                    sw.Write(currLine);
                }
                sw.Close();
                fs.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Очистка скопированных ранее файлов в случае проблем с лицензией
        /// </summary>
        private static void ClearLicFileList()
        {
            // Every path the list names, taken relative to workDirectory, is deleted. Then the
            // list itself, the license, the imported key and the level file are deleted, so the
            // next start begins from activation.
            List<string> existFiles = ReadExistingFileList();
            foreach (string file in existFiles)
            {
                string fileName = System.IO.Path.Combine(workDirectory, file);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }

            if (File.Exists(listFileName))
            {
                File.Delete(listFileName);
            }

            if (File.Exists(licenseFileName))
            {
                File.Delete(licenseFileName);
            }

            if (File.Exists(keyFileName))
            {
                File.Delete(keyFileName);
            }

            if (File.Exists(licenseLevelFile))
            {
                File.Delete(licenseLevelFile);
            }
        }

        /// <summary>
        /// Nulls the keys and most paths, then forces a collection. ReadExistingFileList and
        /// ClearLicFileList must therefore not be called after this.
        /// </summary>
        private static void ClearMemory()
        {
            x509UserPrivateCertificate = null;
            x509IssuerPublicCertificate = null;
            alternativeUserRSA = null;
            workDirectory = null;
            commonFileName = null;
            listFileName = null;
            licenseFileName = null;
            keyFileName = null;
            GC.Collect();
        }

        private static void ParseLicFiles(UserFileContainer fileContainer)
        {
            if (fileContainer == null)
                return;

            //Сохраняем исторические данные - уровень лицензии
            try
            {
                // The level file is written once, only for Individual licenses, as a single Int32
                // ChallengeCodeType. Any error, for example a missing Isc folder, is swallowed.
                if (fileContainer.LicenseInfo.LicenseType == LicenceTypes.Individual)
                {
                    if (!File.Exists(licenseLevelFile))
                    {
                        int levelValue = fileContainer.LicenseInfo.ChallengeCodeType;

                        FileStream fs = new FileStream(licenseLevelFile, FileMode.CreateNew);
                        BinaryWriter sw = new BinaryWriter(fs);
                        sw.Write(levelValue);
                        sw.Close();
                        fs.Close();
                    }
                }
            }
            catch
            {
            }

            //Если есть хоть один файл - начинаем его перебирать
            if (fileContainer.FileCount > 0)
            {
                //Читаем список существующих файлов
                List<string> existFiles = ReadExistingFileList();

                // For each entry, the name is added to the list if new. The file is written if
                // absent. If present, it is overwritten only when the MD5 hashes differ and
                // EnableFileRewrite is set. Example: a differing file with EnableFileRewrite false
                // is kept unchanged but still listed.
                foreach (var fileModel in fileContainer.FilesModelList)
                {
                    //Проверка 1 - если в списке его еще не копировали, то это точно надо сделать
                    if (!existFiles.Contains(fileModel.FileName))
                    {
                        existFiles.Add(fileModel.FileName);
                    }

                    //Проверка 2 - если его не существует - обязательно копируем
                    string destinationFileName = System.IO.Path.Combine(workDirectory, fileModel.FileName);
                    if (!File.Exists(destinationFileName))
                    {
                        // GetFileData is called again at each use, so one entry can be fetched up
                        // to three times.
                        File.WriteAllBytes(destinationFileName, fileContainer.GetFileData(fileModel.FileName));
                    }
                    else
                    {
                        string existHash = MD5Provider.GetMD5HashString(destinationFileName);
                        string updateHash = MD5Provider.GetMD5HashString(fileContainer.GetFileData(fileModel.FileName));

                        if (existHash == updateHash) //Проверка 3 - если MD5-хэш различается - значит надо переписать
                            continue;

                        if (fileModel.EnableFileRewrite) //Проверка 4 - разрешение на перезапись извне
                        {
                            File.Delete(destinationFileName);
                            File.WriteAllBytes(destinationFileName, fileContainer.GetFileData(fileModel.FileName));
                        }
                    }
                }

                // The saved list is the union of earlier entries and this container's names.
                // Because both containers pass through here, it accumulates the files of both.
                SaveListOfExistingFiles(existFiles);
            }
        }

        /// <summary>
        /// Loads the user certificate from an embedded resource with an exportable private key,
        /// loads the issuer certificate, and builds an RSA key from mxKey. Any exception is
        /// swallowed, so every field from the failing step onward stays null. A missing key file
        /// therefore leaves only the certificates set.
        /// </summary>
        private static void InitCsp()
        {
            try
            {
                SecureString certApassword = new SecureString();
                foreach (char passwordChar in "CERT_PASSWORD_PLACEHOLDER")
                    certApassword.AppendChar(passwordChar);

                byte[] x509UserPrivateCertificateData;
                byte[] x509IssuerPublicCertificateData;

                var assembly = Assembly.GetExecutingAssembly();
                using (MemoryStream stream = new MemoryStream())
                {
                    assembly.GetManifestResourceStream("LicenseFileLoader.crt.UserPrivateCert").CopyTo(stream);
                    x509UserPrivateCertificateData = stream.ToArray();
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    assembly.GetManifestResourceStream("LicenseFileLoader.crt.IssuerPublicCert").CopyTo(stream);
                    x509IssuerPublicCertificateData = stream.ToArray();
                }

                x509UserPrivateCertificate = new X509Certificate2(
                    x509UserPrivateCertificateData,
                    certApassword,
                    X509KeyStorageFlags.Exportable);

                x509IssuerPublicCertificate = new X509Certificate2(x509IssuerPublicCertificateData);

                alternativeUserRSA = RSA.Create(
                    RSAcsprovider.LoadRsaKeyParametersFromFile(keyFileName)
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// The common container is opened with the user certificate and the individual one with the
        /// imported RSA key. A container without license info raises ArgumentNullException. A
        /// status other than Valid after DoExtraValidation raises InvalidLicenceException.
        /// Otherwise the loaded container is returned.
        /// </summary>
        private static UserFileContainer ReadFiles(string fileLicense, bool readCommonFiles)
        {
            UserFileContainer fileContainer;

            try
            {
                if (readCommonFiles)
                {
                    fileContainer = new UserFileContainer(x509UserPrivateCertificate, x509IssuerPublicCertificate);
                }
                else
                {
                    fileContainer = new UserFileContainer(alternativeUserRSA, x509IssuerPublicCertificate);
                }

                fileContainer.LoadLicenceFile(fileLicense);
                IscLicense licenseInfo = fileContainer.LicenseInfo;

                if (licenseInfo == null)
                {
                    throw new ArgumentNullException();
                }
                licenseInfo.DoExtraValidation();

                if (licenseInfo.Status != LicenceStatus.Valid)
                {
                    licenseInfo = null;
                    throw new InvalidLicenceException();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return fileContainer;
        }

        /// <summary>
        /// Clears memory, then runs a new App instance with the activation form as its main window,
        /// blocking until it closes. Main returns afterwards, so an imported license takes effect
        /// on the next start.
        /// </summary>
        private static void RunActivationWindow()
        {
            ClearMemory();

            FormLicenseFileLoader userActivationForm = new FormLicenseFileLoader(Assembly.GetExecutingAssembly().GetName().Name);

            LicenseUserSide.App app = new LicenseUserSide.App();
            app.Run(userActivationForm);
        }

        /// <summary>
        /// Like RunActivationWindow, this clears memory first, then runs a new App instance showing
        /// the message until the window is closed.
        /// </summary>
        private static void ShowMessageWindow(string message)
        {
            ClearMemory();

            FormMessageWindow finalForm = new FormMessageWindow(message);

            LicenseUserSide.App app = new LicenseUserSide.App();
            app.Run(finalForm);
        }
    }
}
