using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// The plug-in's state is the machine's: one BIOS state file and one registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIOSDomain.Tests
{
    /// <summary>
    /// Each test starts with a registry and a BIOS state of its own folder, and the caller check let through.
    /// </summary>
    public abstract class TestHost
    {
        public const string Ns = "schemas-hp-com.ProtectTools.PluginTemplate";
        public const string PolicyKey = @"SOFTWARE\NorteNor\DPPT\Policy";
        public const string FreshCapabilities = "<Capabilities Password='1' Fingerprint='1' JavaCard='1' HPSpareKey='1' SK20='0' UUK='1' SIDInASCII='0' AuthNext='1' />";
        /// <summary>
        /// One folder per test run, so runs do not share a registry or BIOS state.
        /// </summary>
        private static readonly string s_sRoot = Path.Combine(Path.GetTempPath(), "BIOSDomain.Tests." + Guid.NewGuid().ToString("N"));

        static TestHost()
        {
            Directory.CreateDirectory(s_sRoot);
            // Set in the static constructor, before any test touches the registry. Mono keeps its
            // registry under this folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_sRoot, "registry"));
            Environment.SetEnvironmentVariable("BIOSDOMAIN_BIOS_STATE", Path.Combine(s_sRoot, "bios.xml"));
        }

        protected TestHost()
        {
            // File.Delete does not throw when the file is missing, so each test starts with no
            // BIOS state.
            File.Delete(BiosFile);
            // Both policies set to AlwaysAllow are what let the caller check through for the
            // tests.
            SetPolicy("DisableThirdPartyCheck", "AlwaysAllow");
            SetPolicy("AllowOnlyHPSignedExes", "AlwaysAllow");
        }

        protected static string BiosFile
        {
            get { return Environment.GetEnvironmentVariable("BIOSDOMAIN_BIOS_STATE"); }
        }

        protected static void SetPolicy(string sName, string sValue)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                // null deletes the value. false means no error if it is absent.
                if (sValue == null)
                    key.DeleteValue(sName, false);
                else
                    key.SetValue(sName, sValue);
            }
        }

        /// <summary>Writes the BIOS state: the capabilities given (or a fresh BIOS's) and the elements given.</summary>
        protected static void SetBios(string sElements, string sCapabilities = FreshCapabilities)
        {
            // Every state holds SecurityVersion and SecurityStatus, with the given elements after
            // them.
            File.WriteAllText(BiosFile, "<BIOS>" + sCapabilities + "<SecurityVersion>01000200</SecurityVersion><SecurityStatus>0</SecurityStatus>" + sElements + "</BIOS>");
        }

        protected static XmlDocument Bios()
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(BiosFile);
            return xDoc;
        }

        protected static string BiosValue(string sXPath)
        {
            XmlNode xn = Bios().SelectSingleNode(sXPath);
            // An attribute answers with Value. An element's Value is null, so its InnerText is
            // used, which is "" for an empty element. A missing node gives null.
            return (xn == null) ? null : xn.Value ?? xn.InnerText;
        }

        /// <summary>Loads an output document; its elements are selected with the prefix pt.</summary>
        protected static XmlNamespaceManager Load(object oXml, out XmlDocument xDoc)
        {
            xDoc = new XmlDocument();
            xDoc.LoadXml((string)oXml);
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xDoc.NameTable);
            nsMgr.AddNamespace("pt", Ns);
            return nsMgr;
        }

        protected static string User(string sSID, string sName, string sPolicy = "0001", string sExtra = "")
        {
            // Enrolled starts at 0. sExtra is raw attribute text, for example "Password='b2xk'".
            return string.Format("<User SID='{0}' Name='{1}' Domain='CORP' FullName='{1} Example' Policy='{2}' Enrolled='0' {3}/>", sSID, sName, sPolicy, sExtra);
        }
    }
}
