/*
 * Activation window for the license launcher. On load it shows an encoded request string for the
 * user to send and the hardware UID. The user can then import a user key file into the roaming
 * "Isc" folder, and after that a license file. The license is verified with that key and the
 * issuer certificate before it is copied next to the executable as license.lic. The constructor
 * sets the paths and creates the folder; the Loaded handler loads the certificates that the
 * request string depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xaml;
using QLicense.CryproServices;
using Microsoft.Win32;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QLicense;

namespace LicenseUserSide
{

    public partial class FormLicenseFileLoader : Window
    {
        /// <summary>
        /// The assembly name passed in by App. The hardware UID is generated from it, so a
        /// different name yields a different UID.
        /// </summary>
        readonly string applicationName;

        #region Боевые криптографические ключи
        private X509Certificate2 x509UserPrivateCertificate;
        private X509Certificate2 x509IssuerPublicCertificate;
        #endregion
        private readonly string programDataDirectory;
        private readonly string keyFileName;
        private readonly RSA userIndividualRSA;
        
        /// <summary>
        /// Конструктор - инициализация формы
        /// </summary>
        /// <param name="applicationName">Шифр программы, для которой необходимо проверить лицензию</param>
        public FormLicenseFileLoader(string applicationName)
        {
            InitializeComponent();
            this.applicationName = applicationName;
            string applicationDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            programDataDirectory = System.IO.Path.Combine(applicationDataDirectory, "Isc");
            // Creating the folder here lets the key import and App's level-file write succeed
            // later.
            if (!Directory.Exists(programDataDirectory))
            {
                Directory.CreateDirectory(programDataDirectory);
            }
            keyFileName = System.IO.Path.Combine(programDataDirectory, "mxKey");
            userIndividualRSA = RSA.Create();
        }
        /// <summary>
        /// Создание аппаратного идентификатора ПК
        /// </summary>
        /// <returns>Строка с аппаратным идентификатором</returns>
        string GetHardwareUid()
        {
            return LicenceHandler.GenerateUID(applicationName);
        }

        /// <summary>
        /// Создание строки для отправки провайдеру запроса лицензии
        /// </summary>
        /// <returns>Строка Base64 с закодированными данными</returns>
        string GetEncodedUserIdString()
        {
            // Layout before Base64: the AES key encrypted with the issuer certificate, prefixed by
            // its Int32 length, then the AES ciphertext of the length-prefixed UID and PC-info
            // strings, then a signature by the user certificate over everything before it. This
            // works only after Event__Loaded__Window has set both certificates.
            String uid = GetHardwareUid();

            string pcInfo = LicenceHandler.GetUserPcInfo();

            RSAcsprovider csp = new RSAcsprovider(x509UserPrivateCertificate);
            RSAcsprovider cspServer = new RSAcsprovider(x509IssuerPublicCertificate);
            AEScsprovider cspDat = new AEScsprovider();

            // The IV comes from a fixed string: its UTF-8 bytes are truncated or zero-padded to
            // the IV size. For a 16-byte IV, 19 bytes keep the first 16, and 10 bytes get 6 zeros
            // appended.
            byte[] cspDatIV = System.Text.Encoding.UTF8.GetBytes("IV_SEED_PLACEHOLDER");
            Array.Resize(ref cspDatIV, cspDat.IV.Length);

            cspDat.IV = cspDatIV;

            MemoryStream mmStr = new MemoryStream();
            BinaryWriter wrtr = new BinaryWriter(mmStr);

            #region Заполнение строки
            wrtr.Write(uid);
            wrtr.Write(pcInfo);
            #endregion

            var mmStrContent = mmStr.ToArray();
            mmStrContent = cspDat.EncryptData(mmStrContent);

            // Empties the stream so the same writer can write the final payload; MemoryStream
            // moves the position back to 0 when shrinking.
            mmStr.SetLength(0);

            byte[] datKeyFile = cspServer.EncryptData(cspDat.Key);
            wrtr.Write(datKeyFile.Length);
            wrtr.Write(datKeyFile);
            wrtr.Write(mmStrContent);
            // The snapshot is taken before the signature is appended, so the signature covers only
            // the key block and the ciphertext.
            mmStrContent = mmStr.ToArray();

            byte[] signature = csp.GetSignature(mmStrContent);
            wrtr.Write(signature);

            // This final snapshot includes the signature and is what gets encoded.
            mmStrContent = mmStr.ToArray();
            wrtr.Close();
            mmStr.Close();

            string resultStr = Convert.ToBase64String(mmStrContent);
            return resultStr;
        }

        #region События
        /// <summary>
        /// Копирование HWIDа в буфер
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Event__MouseDown__TextBlock(object sender, MouseButtonEventArgs args)
        {
            // Copies the encoded request string to the clipboard, not the shorter UID shown in the
            // group header.
            var uidString = txtUID.Text;
            Clipboard.SetDataObject(uidString);
            args.Handled = true;
        }
        /// <summary>
        /// Событие кнопки - импорт лицензии
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Event__Click__Button_ImportLicense(object sender, RoutedEventArgs args)
        {
            try
            {
                // A license can be checked only with the imported user key, so the key must be
                // imported first.
                if (!File.Exists(keyFileName))
                {
                    MessageBox.Show("User key not imported");
                    return;
                }

                string openFileName = string.Empty;
                OpenFileDialog dialog = new OpenFileDialog() { Title = "Select file", Filter = "License files (*.lic) | *.lic" };
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    openFileName = dialog.FileName;
                }
                if (string.IsNullOrEmpty(openFileName))
                    return;

                // This target matches the license.lic path that App checks next to the executable.
                string currDir = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string licenseFile = System.IO.Path.Combine(currDir, "license.lic");

                // Repeats the individual-license check from App.ReadFiles, so a file accepted here
                // also passes that step at the next start.
                var rsaParameters = RSAcsprovider.LoadRsaKeyParametersFromFile(keyFileName);
                var alternativeRSA = RSA.Create(rsaParameters);

                UserFileContainer licenseContainer;
                licenseContainer = new UserFileContainer(alternativeRSA, x509IssuerPublicCertificate);
                licenseContainer.LoadLicenceFile(openFileName);
                var licenseInfo = licenseContainer.LicenseInfo;

                if (licenseInfo == null)
                    throw new ArgumentNullException("licence", "Licence file can't be processed");
                else
                    licenseInfo.DoExtraValidation();

                if (licenseInfo.Status != LicenceStatus.Valid)
                    throw new InvalidLicenceException();

                // The old license is replaced only after the new one validated, so a rejected file
                // leaves any existing license in place.
                if (File.Exists(licenseFile))
                {
                    File.Delete(licenseFile);
                }
                File.Copy(openFileName, licenseFile);
                MessageBox.Show("The program activated successfully");
                Close();
            }
            catch (InvalidLicenceException)
            {
                // The file loaded, but its status was not Valid, for example because it was made
                // for a different key.
                MessageBox.Show("Invalid key/licence content");
            }
            catch (ArgumentNullException argNullEx)
            {
                MessageBox.Show("Licence file import and initialization data\n" + argNullEx.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Licence file import error\n" + ex.Message);
            }
        }
        /// <summary>
        /// Сохранение ключа в папку с данными программы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Event__Click__Button_ImportUserKey(object sender, RoutedEventArgs args)
        {
            // Copies the chosen file verbatim over mxKey without checking its content. A wrong key
            // shows up only when a license import fails. Any error produces the same generic
            // message.
            try
            {
                string openFileName = string.Empty;
                OpenFileDialog dialog = new OpenFileDialog() { Title = "Select file", Filter = "User key files (*.key) | *.key" };
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    openFileName = dialog.FileName;
                }
                if (string.IsNullOrEmpty(openFileName))
                    return;

                if (File.Exists(keyFileName))
                {
                    File.Delete(keyFileName);
                }
                File.Copy(openFileName, keyFileName);
                MessageBox.Show("User key imported");
            }
            catch
            {
                MessageBox.Show("An error occured during the key import");
            }
        }

        /// <summary>
        /// Загрузка формы - инициализация ключей и вывод идентификатора
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Event__Loaded__Window(object sender, RoutedEventArgs args)
        {
            #region Инициализация криптографических ключей
            // Repeats the certificate loading from App.InitCsp, but without a catch, so a missing
            // resource or a wrong password propagates out of this handler.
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

            // The key is loaded only when one was imported before. A key imported later in this
            // session is read from the file again at license import.
            if (File.Exists(keyFileName))
            {
                userIndividualRSA.ImportParameters(RSAcsprovider.LoadRsaKeyParametersFromFile(keyFileName));
            }
            #endregion

            // Must come after the certificates are set, because GetEncodedUserIdString encrypts
            // and signs with them.
            txtUID.Text = GetEncodedUserIdString();
            grpbxUID.Header = "Hardware UID: " + GetHardwareUid();
        }
        #endregion
    }
}
