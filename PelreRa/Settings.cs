/*
 * Holds eight static SecureString settings, stores them in an XML file under the common
 * application data folder, and encrypts each value with Windows DPAPI before it is written.
 * LoadSettings first resets every value to empty. Then, if the file can be read, it replaces each
 * value with the decrypted text of the matching element. SaveSettings writes all eight back as
 * base64 ciphertext. ToSecureString and ToInsecureString convert between plain strings and
 * SecureString in both directions.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;

namespace PelreRa
{
    public class Settings
    {
        public static SecureString SIMSUsername { get; set; }
        public static SecureString SIMSPassword { get; set; }

        public static SecureString LANREROSysname { get; set; }
        public static SecureString RBSAPIKey { get; set; }

        public static SecureString PESSysname { get; set; }
        public static SecureString PESAPIKey { get; set; }

        public static SecureString SIMSDatabase { get; set; }
        public static SecureString SIMSServer { get; set; }

        public static void LoadSettings()
        {
            // Defaults are set first so every property is non-null even when the file cannot be
            // read. An IOException from the load is swallowed and the empty defaults remain.
            LoadDefaultSettings();
            XDocument doc = null;
            try
            {
                doc = XDocument.Load(SettingsFile);
            }
            catch (IOException) { }
            if (doc != null)
            {
                LoadSettings(doc);
            }
        }

        public static void LoadDefaultSettings()
        {
            SIMSUsername = ToSecureString("");
            SIMSPassword = ToSecureString("");

            LANREROSysname = ToSecureString("");
            RBSAPIKey = ToSecureString("");

            PESSysname = ToSecureString("");
            PESAPIKey = ToSecureString("");

            SIMSDatabase = ToSecureString("");
            SIMSServer = ToSecureString("");
        }

        private static void LoadSettings(XDocument doc)
        {
            // Each element's text goes through DecryptString, so a value that fails to decode or
            // decrypt becomes an empty SecureString rather than an error.
            SIMSUsername = DecryptString(GetSetting(doc, "SIMSUsername", ""));
            SIMSPassword = DecryptString(GetSetting(doc, "SIMSPassword", ""));

            LANREROSysname = DecryptString(GetSetting(doc, "LANREROSysname", ""));
            RBSAPIKey = DecryptString(GetSetting(doc, "RBSAPIKey", ""));

            PESSysname = DecryptString(GetSetting(doc, "PESSysname", ""));
            PESAPIKey = DecryptString(GetSetting(doc, "PESAPIKey", ""));

            SIMSDatabase = DecryptString(GetSetting(doc, "SIMSDatabase", ""));
            SIMSServer = DecryptString(GetSetting(doc, "SIMSServer", ""));
        }

        private static string GetSetting(XDocument doc, string elementName, string defaultValue)
        {
            // Only direct children of the root element are searched, matching the flat layout
            // SaveSettings writes.
            XElement e = doc.Root.Element(elementName);
            if (e == null) return defaultValue;
            return e.Value;
        }

        public static void SaveSettings()
        {
            XDocument doc = new XDocument(
                new XElement("settings",
                    new XElement("SIMSUsername", EncryptString(SIMSUsername)),
                    new XElement("SIMSPassword", EncryptString(SIMSPassword)),
                    new XElement("LANREROSysname", EncryptString(LANREROSysname)),
                    new XElement("RBSAPIKey", EncryptString(RBSAPIKey)),
                    new XElement("PESSysname", EncryptString(PESSysname)),
                    new XElement("PESAPIKey", EncryptString(PESAPIKey)),
                    new XElement("SIMSDatabase", EncryptString(SIMSDatabase)),
                    new XElement("SIMSServer", EncryptString(SIMSServer))
                )
            );
            try
            {
                doc.Save(SettingsFile);
            }
            catch (IOException) { throw; }
        }

        private static string SettingsFile
        {
            get
            {
                return Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), "settings.xml");
            }
        }

        /// <summary>
        /// The same extra entropy is passed to both Protect and Unprotect, and data protected with
        /// one entropy value cannot be unprotected with another.
        /// </summary>
        static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public static string EncryptString(SecureString input)
        {
            // LocalMachine scope lets any account on this machine decrypt the data, but not
            // another machine. The plaintext briefly exists as a managed string and byte array.
            byte[] encryptedData = ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(ToInsecureString(input)), entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                // Bad base64, mismatched entropy or data from another machine all land in the
                // catch. In that case an empty SecureString is returned that, unlike
                // ToSecureString's result, is not read-only.
                byte[] decryptedData = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.LocalMachine);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // Making the string read-only stops later code from appending to a stored setting.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            // The unmanaged BSTR copy is zeroed and freed in the finally block even if the
            // conversion throws. The returned managed string is not cleared.
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

    }
}
