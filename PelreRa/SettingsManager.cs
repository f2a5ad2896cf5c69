/*
 * Reads the sync settings from one XML file. SettingsFile builds the path and exists reports
 * whether the file is there. getSystems and getProxy each read and deserialize the whole file
 * again, falling back to an empty list or a default Proxy when that member is null. Nothing here
 * writes the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace PelreRa
{
    // The systems to sync and the proxy, kept in systems.xml beside the log (DataContract XML).
    [DataContract(Namespace = "")]
    public class SettingsManager
    {
        [DataMember] public List<LANREROSystem> systems;
        [DataMember] public Proxy proxy;

        internal static string SettingsFile
        {
            get
            {
                return Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), "systems.xml");
            }
        }

        public static bool exists()
        {
            return File.Exists(SettingsFile);
        }

        public static List<LANREROSystem> getSystems()
        {
            // File.ReadAllText throws if the file is missing, so check exists() first.
            return File.ReadAllText(SettingsFile).Deserialize<SettingsManager>().systems ?? new List<LANREROSystem>();
        }

        public static Proxy getProxy()
        {
            return File.ReadAllText(SettingsFile).Deserialize<SettingsManager>().proxy ?? new Proxy();
        }
    }

    [DataContract(Namespace = "")]
    public class LANREROSystem
    {
        [DataMember] public string lanreroSysname;
        [DataMember] public string lanreroAPIKey;
        [DataMember] public string simsUsername;
        [DataMember] public string simsPassword;
        [DataMember] public string simsDatabase;
        [DataMember] public string simsServer;
    }

    [DataContract(Namespace = "")]
    public class Proxy
    {
        public enum ProxyType { automatic, autoDetect, manual }

        [DataMember] public ProxyType proxyType;
        [DataMember] public string address;
        [DataMember] public bool useDefaultCredentials;
        [DataMember] public string username;
        [DataMember] public string password;
    }
}
