using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;


namespace UDS_FLASHER
{
    /// <summary>
    /// Licence state and the machine details the licence is bound to, plus small CAN helpers.
    /// </summary>
    public static class CommonUtils
    {
        public const int TRIAL_DAYS = 30;
        private const string DATE_FORMAT = "yyyy-MM-dd";

        public static bool IsTrailVersionActive = false;
        public static bool IsFullVersionActive = false;
        public static string EncryptedData = "";
        public static string BIOS_SERIAL_NUM = "";
        public static string CPU_ID = "";
        public static string BoardProductId = "";

        /// <summary>
        /// Lines: licence type ("0" trial, "1" full), first-run date, last-run date, licence key.
        /// </summary>
        public static readonly string LicenseFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UserConfig.VectorAppName, "license.dat");

        private static readonly byte[] EncryptKey = Convert.FromBase64String("quvolr5bcLtS/eNjiW0Q72iOBe7bfhntFhjt1SNq5ck=");
        private static readonly byte[] EncryptIV = Convert.FromBase64String("Y7RLWpjPJlNLUPjh6LZxjA==");

        /// <summary>
        /// Public half of the seller's key pair; licence keys are signed with the private half,
        /// which is not part of the tool.
        /// </summary>
        private const string LicensePublicKey =
            "<RSAKeyValue><Modulus>p0rC488SnwYLrVi5WdGgGDIpbiAWf/yGZrksvC/CsqrTedtaRHDEkK+FSbUSG1TMFaTR5dro3LYW6+ON6EO+IVL5mRIv8hxqGVJ0oKDoAv9m/yB76dXUh9nLf9GVkwSJraVdf+d6SjwOetNIrVQxaFye4iouX2oGEkSwqchnor9c+aYGtkAUDKWy2lNIPF6m6OKXYt97IU5uMNfOQC3rEm0pLR15peVOD9jfoMrX9qiLGkUGKugh6lqIleTLbFhPsntk7Im8bNKEtlNQga0j9yS/oDNt0sYXtmpB5LkpHpypbD59gbEtWczluAJVDmVlTF3ZfMVzOoqf86zIzhCAGQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool IsExtendedCANID(uint ID)
        {
            return ID > 0x7FF;
        }

        /// <summary>
        /// Reads the BIOS serial, CPU ID and board product from WMI (Windows only).
        /// </summary>
        public static void GetHardwareDetails()
        {
            BIOS_SERIAL_NUM = ReadWmiProperty("Win32_BIOS", "SerialNumber");
            CPU_ID = ReadWmiProperty("Win32_Processor", "ProcessorId");
            BoardProductId = ReadWmiProperty("Win32_BaseBoard", "Product");
        }

        private static string ReadWmiProperty(string wmiClass, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            {
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    return Convert.ToString(obj[property]).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// AES with a fixed key and IV, so the same text always gives the same Base64 result.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(EncryptKey, EncryptIV))
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
            }
        }

        /// <summary>
        /// Sets the licence flags from the licence file; with no file a trial starts today. A
        /// trial is blocked when today lies before its last run (date tampered) and expires
        /// TRIAL_DAYS after its first run; a full licence needs a key valid for this machine.
        /// </summary>
        public static void CheckLicense()
        {
            IsTrailVersionActive = false;
            IsFullVersionActive = false;
            MainWindow.IsLicense_Blocked = false;
            MainWindow.IsLicenseExp_b = false;

            if (!File.Exists(LicenseFilePath))
            {
                WriteLicenseFile("0", DateTime.Today, DateTime.Today, "");
            }
            string[] lines = File.ReadAllLines(LicenseFilePath);
            MainWindow.License_type = lines[0];

            if (lines[0] == "0")
            {
                DateTime firstRun = DateTime.ParseExact(lines[1], DATE_FORMAT, CultureInfo.InvariantCulture);
                DateTime lastRun = DateTime.ParseExact(lines[2], DATE_FORMAT, CultureInfo.InvariantCulture);
                IsTrailVersionActive = true;
                if (DateTime.Today < lastRun)
                {
                    MainWindow.IsLicense_Blocked = true;
                }
                else if ((DateTime.Today - firstRun).TotalDays > TRIAL_DAYS)
                {
                    MainWindow.IsLicenseExp_b = true;
                    MainWindow.IsLicense_Blocked = true;
                    IsTrailVersionActive = false;
                }
                else
                {
                    WriteLicenseFile("0", firstRun, DateTime.Today, lines[3]);
                }
            }
            else if (lines[0] == "1")
            {
                GetHardwareDetails();
                IsFullVersionActive = IsLicenseKeyValid(lines[3]);
                MainWindow.IsLicense_Blocked = !IsFullVersionActive;
            }
        }

        /// <summary>
        /// Stores a key that is valid for this machine as a full licence and returns whether it
        /// was valid.
        /// </summary>
        public static bool ActivateLicense(string licenseKey)
        {
            GetHardwareDetails();
            if (!IsLicenseKeyValid(licenseKey))
            {
                return false;
            }
            WriteLicenseFile("1", DateTime.Today, DateTime.Today, licenseKey);
            IsTrailVersionActive = false;
            IsFullVersionActive = true;
            MainWindow.License_type = "1";
            MainWindow.IsLicense_Blocked = false;
            MainWindow.IsLicenseExp_b = false;
            return true;
        }

        /// <summary>
        /// A key is the Base64 RSA signature (SHA256) of the machine details read by
        /// GetHardwareDetails, in the order of the licence request key.
        /// </summary>
        private static bool IsLicenseKeyValid(string licenseKey)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(LicensePublicKey);
                    byte[] machineData = Encoding.UTF8.GetBytes(BIOS_SERIAL_NUM + "SDU" + CPU_ID + BoardProductId);
                    return rsa.VerifyData(machineData, Convert.FromBase64String(licenseKey.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                // Not Base64, or no signature at all (an empty key, for one).
                return false;
            }
        }

        private static void WriteLicenseFile(string licenseType, DateTime firstRun, DateTime lastRun, string licenseKey)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
            File.WriteAllLines(LicenseFilePath, new string[]
            {
                licenseType,
                firstRun.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                lastRun.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                licenseKey
            });
        }
    }
}
