// STAND-IN for the BIOS and its WMI interface (PTHostServices.PTCommon.NET.BIOS), which can't be had here.
// The BIOS's state lives in one small XML file, named by the environment variable BIOSDOMAIN_BIOS_STATE
// (default: BIOSDomain_BIOS.xml in the temp folder), and is created with a fresh BIOS's state when missing.
// Return codes: 0 success, 0x24 user exists, 0x25 user not present, 50 user table full,
// 38 system policy not set, 0x31 SpareKey features not set, 0x1C no pre-boot authentication recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

using HpProtectTools.PTCommon;
using HpProtectTools.PTLog;

namespace PTHostServices.PTCommon.NET.BIOS
{
    /// <summary>
    /// A BIOS user of the BIOS domain.
    /// </summary>
    public class CPTBiosUser : CPTUser
    {
        public string Sid { get; set; }
        public string NTDomain { get; set; }
        public string Username { get; set; }
    }

    public class CBiosWmi
    {
        public const int ERROR_SUCCESS = 0;
        public const string m_sStateSetting = "BIOSDOMAIN_BIOS_STATE";
        private const uint ERROR_USER_EXISTS = 0x24;
        private const uint ERROR_USER_NOT_PRESENT = 0x25;
        private const uint ERROR_USER_TABLE_FULL = 50;
        private const uint ERROR_SYSTEM_POLICY_NOT_SET = 38;
        private const uint ERROR_SPAREKEY_NOT_SET = 0x31;
        private const uint ERROR_NO_AUTH_STATUS = 0x1C;
        private const uint ERROR_INVALID_COMMAND = 0x03;
        private const int MAX_USERS = 8;

        private const string FRESH_BIOS =
            "<BIOS>" +
            "<Capabilities Password='1' Fingerprint='1' JavaCard='1' HPSpareKey='1' SK20='0' UUK='1' SIDInASCII='0' AuthNext='1' />" +
            "<SecurityVersion>01000200</SecurityVersion>" +
            "<SecurityStatus>0</SecurityStatus>" +
            "</BIOS>";

        private static readonly object s_lock = new object();
        private CPTLog m_log;

        public bool bPasswordCapability { get; private set; }
        public bool bFingerprintCapability { get; private set; }
        public bool bJavaCardCapability { get; private set; }
        public bool bHPSpareKeyCapability { get; private set; }
        public bool prop_bSK20Capability { get; private set; }
        public bool prop_bUUKCapability { get; private set; }
        public bool prop_bSIDInASCIICapability { get; private set; }
        public bool bAuthNextSupported { get; private set; }

        #region Construction

        public CBiosWmi(bool bLogging)
            : this(CPTLog.GetLog())
        {
        }

        public CBiosWmi(CPTLog log)
        {
            m_log = log;
            XmlElement caps = (XmlElement)Load().SelectSingleNode("/BIOS/Capabilities");
            bPasswordCapability = caps.GetAttribute("Password") == "1";
            bFingerprintCapability = caps.GetAttribute("Fingerprint") == "1";
            bJavaCardCapability = caps.GetAttribute("JavaCard") == "1";
            bHPSpareKeyCapability = caps.GetAttribute("HPSpareKey") == "1";
            prop_bSK20Capability = caps.GetAttribute("SK20") == "1";
            prop_bUUKCapability = caps.GetAttribute("UUK") == "1";
            prop_bSIDInASCIICapability = caps.GetAttribute("SIDInASCII") == "1";
            bAuthNextSupported = caps.GetAttribute("AuthNext") == "1";
        }

        public static string prop_sStateFile
        {
            get
            {
                string sFile = Environment.GetEnvironmentVariable(m_sStateSetting);
                return string.IsNullOrEmpty(sFile) ? Path.Combine(Path.GetTempPath(), "BIOSDomain_BIOS.xml") : sFile;
            }
        }

        #endregion

        #region State File

        private static XmlDocument Load()
        {
            lock (s_lock)
            {
                XmlDocument xDoc = new XmlDocument();
                if (File.Exists(prop_sStateFile))
                {
                    xDoc.Load(prop_sStateFile);
                }
                else
                {
                    xDoc.LoadXml(FRESH_BIOS);
                    xDoc.Save(prop_sStateFile);
                }
                return xDoc;
            }
        }

        private static void Save(XmlDocument xDoc)
        {
            lock (s_lock)
            {
                xDoc.Save(prop_sStateFile);
            }
        }

        private static byte[] Hex(string sHex)
        {
            byte[] aby = new byte[sHex.Length / 2];
            for (int i = 0; i < aby.Length; i++)
                aby[i] = Convert.ToByte(sHex.Substring(2 * i, 2), 16);
            return aby;
        }

        private static string Hex(byte[] aby)
        {
            return BitConverter.ToString(aby).Replace("-", string.Empty);
        }

        private uint GetBytes(string sElement, uint uiMissing, out byte[] abyData)
        {
            XmlNode xn = Load().SelectSingleNode("/BIOS/" + sElement);
            abyData = (xn == null) ? null : Hex(xn.InnerText);
            return (xn == null) ? uiMissing : 0;
        }

        private uint SetBytes(string sElement, byte[] abyData)
        {
            lock (s_lock)
            {
                XmlDocument xDoc = Load();
                XmlNode xn = xDoc.SelectSingleNode("/BIOS/" + sElement);
                if (abyData == null)
                {
                    if (xn != null)
                        xDoc.DocumentElement.RemoveChild(xn);
                }
                else
                {
                    if (xn == null)
                        xn = xDoc.DocumentElement.AppendChild(xDoc.CreateElement(sElement));
                    xn.InnerText = Hex(abyData);
                }
                Save(xDoc);
            }
            m_log.LogFormatInformationMessage(GetType().ToString(), "SetBytes", "{0} = {1}", sElement, abyData == null ? "(cleared)" : Hex(abyData));
            return 0;
        }

        #endregion

        #region Capabilities and Policies

        public uint GetBIOSSecurityVersion(out byte[] abyVersion)
        {
            return GetBytes("SecurityVersion", 0x1C, out abyVersion);
        }

        /// <summary>
        /// Returns non-zero when it has read the capabilities: bit 0 password, 1 fingerprint, 2 Java card, 3 SpareKey, 4 UUK.
        /// </summary>
        public uint LegacyGetBIOSCapabilities(ref uint uiCapabilities)
        {
            uiCapabilities = (bPasswordCapability ? 0x01u : 0) | (bFingerprintCapability ? 0x02u : 0) | (bJavaCardCapability ? 0x04u : 0)
                | (bHPSpareKeyCapability ? 0x08u : 0) | (prop_bUUKCapability ? 0x10u : 0);
            return 1;
        }

        public uint LegacyGetBIOSSecurityStatus(ref uint uiStatus)
        {
            uiStatus = uint.Parse(Load().SelectSingleNode("/BIOS/SecurityStatus").InnerText);
            return 0;
        }

        public uint GetSystemPolicy(out byte[] abyPolicy)
        {
            return GetBytes("SystemPolicy", ERROR_SYSTEM_POLICY_NOT_SET, out abyPolicy);
        }

        public uint SetSystemPolicy(byte[] abyPolicy)
        {
            return SetBytes("SystemPolicy", abyPolicy);
        }

        public uint ClearSystemPolicy()
        {
            return SetBytes("SystemPolicy", null);
        }

        public uint GetHPSpareKeyFeatures(out byte[] abyFeatures)
        {
            return GetBytes("SpareKeyFeatures", ERROR_SPAREKEY_NOT_SET, out abyFeatures);
        }

        public uint SetHPSpareKeyFeatures(byte[] abyFeatures)
        {
            return SetBytes("SpareKeyFeatures", abyFeatures);
        }

        #endregion

        #region Users

        public bool GetPTUsersList(out Dictionary<string, CPTBiosUser> dictUsers)
        {
            dictUsers = new Dictionary<string, CPTBiosUser>();
            foreach (XmlElement xeUser in Load().SelectNodes("/BIOS/User"))
            {
                CPTBiosUser user = new CPTBiosUser();
                user.Sid = xeUser.GetAttribute("SID");
                user.Username = xeUser.GetAttribute("Name");
                user.NTDomain = xeUser.GetAttribute("Domain");
                user.Name = Secure(user.Username);
                user.FullName = Secure(xeUser.GetAttribute("FullName"));
                dictUsers[user.Sid] = user;
            }
            return true;
        }

        private static SecureString Secure(string sValue)
        {
            SecureString ss = new SecureString();
            foreach (char ch in sValue)
                ss.AppendChar(ch);
            ss.MakeReadOnly();
            return ss;
        }

        public uint GetPerUserTokenPolicy(string sSID, out byte[] abyPolicy)
        {
            abyPolicy = null;
            XmlElement xeUser = FindUser(Load(), sSID);
            if (xeUser == null)
                return ERROR_USER_NOT_PRESENT;
            abyPolicy = Hex(xeUser.GetAttribute("Policy"));
            return 0;
        }

        private static XmlElement FindUser(XmlDocument xDoc, string sSID)
        {
            foreach (XmlElement xeUser in xDoc.SelectNodes("/BIOS/User"))
            {
                if (string.Equals(xeUser.GetAttribute("SID"), sSID, StringComparison.OrdinalIgnoreCase))
                    return xeUser;
            }
            return null;
        }

        /// <summary>
        /// User command: 1 adds a user, 2 changes the values given (null keeps one), 3 deletes the user.
        /// uiTokenMask names the credentials enrolled by this call (0x01 password, 0x02 fingerprint, 0x04 smart card).
        /// </summary>
        public uint SetPTUserUUK(byte byAction, uint uiTokenMask, string sSID, string sUserName, string sNTDomain, string sFullName,
            byte[] abyPassword, byte[] abyFingerprint, byte[] abyPerUserTokenPolicy, byte[] abySpareKeyBlob)
        {
            uint uiResult = 0;
            lock (s_lock)
            {
                XmlDocument xDoc = Load();
                XmlElement xeUser = FindUser(xDoc, sSID);
                switch (byAction)
                {
                    case 1:
                        if (xeUser != null)
                            uiResult = ERROR_USER_EXISTS;
                        else if (xDoc.SelectNodes("/BIOS/User").Count >= MAX_USERS)
                            uiResult = ERROR_USER_TABLE_FULL;
                        else
                        {
                            xeUser = (XmlElement)xDoc.DocumentElement.AppendChild(xDoc.CreateElement("User"));
                            xeUser.SetAttribute("SID", sSID);
                            xeUser.SetAttribute("Name", string.Empty);
                            xeUser.SetAttribute("Domain", string.Empty);
                            xeUser.SetAttribute("FullName", string.Empty);
                            xeUser.SetAttribute("Policy", "0001");
                            xeUser.SetAttribute("Enrolled", "0");
                            UpdateUser(xeUser, uiTokenMask, sUserName, sNTDomain, sFullName, abyPassword, abyFingerprint, abyPerUserTokenPolicy, abySpareKeyBlob);
                        }
                        break;
                    case 2:
                        if (xeUser == null)
                            uiResult = ERROR_USER_NOT_PRESENT;
                        else
                            UpdateUser(xeUser, uiTokenMask, sUserName, sNTDomain, sFullName, abyPassword, abyFingerprint, abyPerUserTokenPolicy, abySpareKeyBlob);
                        break;
                    case 3:
                        if (xeUser == null)
                            uiResult = ERROR_USER_NOT_PRESENT;
                        else
                            xDoc.DocumentElement.RemoveChild(xeUser);
                        break;
                    default:
                        uiResult = ERROR_INVALID_COMMAND;
                        break;
                }
                if (uiResult == 0)
                    Save(xDoc);
            }
            m_log.LogFormatInformationMessage(GetType().ToString(), "SetPTUserUUK", "Action {0} for user {1}: 0x{2:X}", byAction, sSID, uiResult);
            return uiResult;
        }

        private static void UpdateUser(XmlElement xeUser, uint uiTokenMask, string sUserName, string sNTDomain, string sFullName,
            byte[] abyPassword, byte[] abyFingerprint, byte[] abyPerUserTokenPolicy, byte[] abySpareKeyBlob)
        {
            if (sUserName != null) xeUser.SetAttribute("Name", sUserName);
            if (sNTDomain != null) xeUser.SetAttribute("Domain", sNTDomain);
            if (sFullName != null) xeUser.SetAttribute("FullName", sFullName);
            if (abyPerUserTokenPolicy != null) xeUser.SetAttribute("Policy", Hex(abyPerUserTokenPolicy));
            if (abySpareKeyBlob != null) xeUser.SetAttribute("SpareKey", Convert.ToBase64String(abySpareKeyBlob));
            if ((uiTokenMask & 0x01) != 0 && abyPassword != null) xeUser.SetAttribute("Password", Convert.ToBase64String(abyPassword));
            if ((uiTokenMask & 0x02) != 0 && abyFingerprint != null) xeUser.SetAttribute("Fingerprint", Convert.ToBase64String(abyFingerprint));
            uint uiEnrolled = uint.Parse(xeUser.GetAttribute("Enrolled")) | (uiTokenMask & 0x07);
            xeUser.SetAttribute("Enrolled", uiEnrolled.ToString());
        }

        #endregion

        #region Pre-boot Authentication

        /// <summary>
        /// The last pre-boot authentication (/BIOS/LastAuth: SID, Name, Domain, SpareKey 0/1, Tokens bits, Payload base64) as the BIOS
        /// reports it: SID, user name and domain, each [size][0][bytes]; SpareKey byte; credential count (2 bytes); per credential
        /// [token bit][0][status][size (2 bytes)][data]; payload size (2 bytes) and payload.
        /// </summary>
        public uint SecGetAuthStatus(out byte[] abyDataOut)
        {
            abyDataOut = null;
            XmlElement xeAuth = (XmlElement)Load().SelectSingleNode("/BIOS/LastAuth");
            if (xeAuth == null)
                return ERROR_NO_AUTH_STATUS;

            List<byte> lst = new List<byte>();
            AddString(lst, xeAuth.GetAttribute("SID"), prop_bSIDInASCIICapability ? Encoding.ASCII : Encoding.Unicode);
            AddString(lst, xeAuth.GetAttribute("Name"), Encoding.Unicode);
            AddString(lst, xeAuth.GetAttribute("Domain"), Encoding.Unicode);
            lst.Add(xeAuth.GetAttribute("SpareKey") == "1" ? (byte)1 : (byte)0);

            int iTokens = xeAuth.HasAttribute("Tokens") ? int.Parse(xeAuth.GetAttribute("Tokens")) : 0;
            List<byte> lstCreds = new List<byte>();
            int iCount = 0;
            for (int iBit = 0x01; iBit <= 0x04; iBit <<= 1)
            {
                if ((iTokens & iBit) == 0)
                    continue;
                lstCreds.AddRange(new byte[] { (byte)iBit, 0, 0x01, 0, 0 });
                iCount++;
            }
            lst.Add((byte)iCount);
            lst.Add(0);
            lst.AddRange(lstCreds);

            byte[] abyPayload = Convert.FromBase64String(xeAuth.GetAttribute("Payload"));
            lst.Add((byte)(abyPayload.Length & 0xFF));
            lst.Add((byte)(abyPayload.Length >> 8));
            lst.AddRange(abyPayload);
            abyDataOut = lst.ToArray();
            return 0;
        }

        private static void AddString(List<byte> lst, string sValue, Encoding enc)
        {
            byte[] aby = enc.GetBytes(sValue);
            lst.Add((byte)aby.Length);
            lst.Add(0);
            lst.AddRange(aby);
        }

        #endregion
    }
}
