/*
 * Wraps one XmlDocument of the BIOS domain, binding the prefix pt to the plug-in namespace so that
 * every XPath query here and in the subclasses resolves through NSMgr. Validate checks the
 * document against an embedded schema that is compiled once and shared by all instances.
 * ExtractUserData and ExtractSpareKeyData read the document into m_lstPTUserData and the SpareKey
 * fields; SetSpareKeyPolicy and SetPTUser then send those values to the BIOS through m_wmi, so
 * extraction has to run first. When the SaveXML policy is on, the byte arrays sent are also dumped
 * as hex text into the logging folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

using HpProtectTools.PTLog;
using HpProtectTools.PTPolicy;
using PTHostServices.PTCommon.NET.BIOS;

namespace HpProtectTools.PTCommon.Xml
{
    /// <summary>
    /// Base of the BIOS domain's XML documents: the document and its namespace, schema validation,
    /// the users, SpareKey and system policy that an input document carries, and writing them to the BIOS.
    /// </summary>
    public class CXmlBaseForBIOSDomain
    {
        #region Constants

        /// <summary>
        /// Every element that is queried or created must be in this namespace; subclasses pass it
        /// to CreateElement.
        /// </summary>
        public const string m_sNamespace = "schemas-hp-com.ProtectTools.PluginTemplate";
        /// <summary>
        /// Validate catches whatever Schemas throws, so a resource name that matches nothing shows
        /// up as a failed validation with that exception's message.
        /// </summary>
        private const string m_sSchemaResource = "HpProtectTools.PTCommon.Xml.PluginTemplate.xsd";

        /// <summary>
        /// These absolute paths use the pt prefix and only resolve with NSMgr as the namespace
        /// manager.
        /// </summary>
        protected const string DomainNameDPXpath = "//pt:DomainPolicy/pt:Name";
        protected const string ActivationCommandXpath = "//pt:DomainPolicy/pt:ActivationCommand";
        protected const string OneStepLogonPolicyXpath = "//pt:DomainPolicy/pt:OneStepLogonPolicy";
        protected const string DpmBiosHPSpareKeyPolicyStatusXpath = "//pt:DomainPolicy/pt:SpareKey/pt:Status";
        protected const string DpmBiosHpSpareKeyOverrideXpath = "//pt:DomainPolicy/pt:SpareKey/pt:Override";
        protected const string DomainInformationDomainXpath = "//pt:DomainInformation/pt:Domain";
        /// <summary>
        /// The last two paths are relative and are evaluated against a node selected by
        /// DomainInformationDomainXpath.
        /// </summary>
        protected const string DomainNameFromDomainXpath = "pt:Name";
        protected const string DomainActivationStateFromDomainXpath = "pt:ActivationState";

        /// <summary>
        /// EnsureSystemPolicyIsSet passes a clone, so the callee can't alter this shared array.
        /// </summary>
        private static readonly byte[] s_abyDefaultSystemPolicy = { 0x01, 0x04 };
        /// <summary>
        /// Same two-byte layout that ExtractUserData builds: the multi-factor rule byte, then the
        /// token bits. Each new user gets its own clone.
        /// </summary>
        private static readonly byte[] s_abyDefaultUserTokenPolicy = { 0x00, 0x01 };

        #endregion

        #region Variables

        /// <summary>
        /// Built lazily under s_schemaLock and shared by every instance.
        /// </summary>
        private static XmlSchemaSet s_schemas;
        private static readonly object s_schemaLock = new object();

        /// <summary>
        /// Replaced by SetXmlDocument; the validation fields below describe only the last Validate
        /// call.
        /// </summary>
        protected XmlDocument m_xDoc;
        private XmlNamespaceManager m_nsMgr;
        private bool m_bValidationSuccessful = false;
        private string m_sValidationError = string.Empty;

        protected CPTLog m_log;
        protected CPTPolicy m_cPTPolicy;
        protected CBiosWmi m_wmi;
        /// <summary>
        /// Filled by the constructor; DearAby writes its files into this folder.
        /// </summary>
        protected string m_sLogPath = string.Empty;

        /// <summary>
        /// Cleared and refilled by each ExtractUserData call.
        /// </summary>
        protected List<PTUserData> m_lstPTUserData = new List<PTUserData>();
        /// <summary>
        /// Null when the element is absent or ExtractSpareKeyData has not run; SetBit then leaves
        /// the matching bit unchanged.
        /// </summary>
        private string m_sSpareKeyStatus;
        private string m_sSpareKeyOverride;

        #endregion

        #region Construction

        public CXmlBaseForBIOSDomain()
            : this(new XmlDocument())
        {
        }

        /// <summary>
        /// A null document is replaced by an empty one. The log and the logging path are set before
        /// the document so that later calls can use them.
        /// </summary>
        public CXmlBaseForBIOSDomain(XmlDocument xDoc)
        {
            m_log = CPTLog.GetLog();
            CPTLog.SetLoggingLocation(ref m_sLogPath);
            m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.Default, m_log);
            SetXmlDocument(xDoc ?? new XmlDocument());
        }

        #endregion

        #region Document

        public XmlDocument Document
        {
            get { return m_xDoc; }
        }

        /// <summary>
        /// Namespace manager of the document: the prefix pt and the default namespace both name the plug-in namespace.
        /// </summary>
        public XmlNamespaceManager NSMgr
        {
            get { return m_nsMgr; }
        }

        public void SetXmlDocument(XmlDocument xDoc)
        {
            m_xDoc = xDoc;
            // With no resolver, loading or validating doesn't fetch external DTDs, entities or
            // schema locations.
            m_xDoc.XmlResolver = null;
            m_nsMgr = new XmlNamespaceManager(m_xDoc.NameTable);
            m_nsMgr.AddNamespace("pt", m_sNamespace);
            // The default-namespace mapping doesn't help XPath, where unprefixed names mean no
            // namespace, so queries must still use pt.
            m_nsMgr.AddNamespace(string.Empty, m_sNamespace);
        }

        /// <summary>
        /// Qualifies an element name for the XPath queries of NSMgr.
        /// </summary>
        public string pt(string sName)
        {
            // For example, pt("User") gives "pt:User".
            return "pt:" + sName;
        }

        protected bool prop_bSaveXML
        {
            // Reads the registry on every access, so a policy change takes effect on the next
            // call; a null policy counts as off.
            get { return (m_cPTPolicy != null) && m_cPTPolicy.BIsSavingXMLEnabled; }
        }

        /// <summary>
        /// Saves a byte array as hex text in the logging location.
        /// </summary>
        public void DearAby(byte[] aby, string sFileName)
        {
            try
            {
                // For example, bytes 0x0A, 0xFF are saved as "0A FF". A null array gives an empty
                // file.
                string sHex = (aby == null) ? string.Empty : BitConverter.ToString(aby).Replace("-", " ");
                // Any earlier file of the same name is overwritten.
                File.WriteAllText(Path.Combine(m_sLogPath, sFileName), sHex);
            }
            catch (Exception e)
            {
                m_log.LogErrorMessage(GetType().ToString(), "DearAby", "Unable to save " + sFileName + ": " + e.Message);
            }
        }

        #endregion

        #region Validation

        public bool ValidationSuccessful
        {
            get { return m_bValidationSuccessful; }
        }

        public string ValidationError
        {
            get { return m_sValidationError; }
        }

        private static XmlSchemaSet Schemas
        {
            get
            {
                // The set is built in a local and published only after Compile succeeds, so other
                // threads never see a half-built set; if building throws, s_schemas stays null and
                // the next call tries again.
                lock (s_schemaLock)
                {
                    if (s_schemas == null)
                    {
                        XmlSchemaSet schemas = new XmlSchemaSet();
                        using (Stream stream = typeof(CXmlBaseForBIOSDomain).Assembly.GetManifestResourceStream(m_sSchemaResource))
                        {
                            schemas.Add(XmlSchema.Read(stream, null));
                        }
                        schemas.Compile();
                        s_schemas = schemas;
                    }
                    return s_schemas;
                }
            }
        }

        /// <summary>
        /// Validates the document against the plug-in schema and keeps the first error in ValidationError.
        /// </summary>
        public bool Validate()
        {
            // Reset first so that a previous run's result doesn't carry over.
            m_bValidationSuccessful = true;
            m_sValidationError = string.Empty;
            try
            {
                m_xDoc.Schemas = Schemas;
                // Every event the handler receives marks the document invalid.
                m_xDoc.Validate(delegate (object sender, ValidationEventArgs e)
                {
                    // Only the first message is kept; later ones are ignored.
                    if (m_bValidationSuccessful)
                        m_sValidationError = e.Message;
                    m_bValidationSuccessful = false;
                });
            }
            catch (Exception e)
            {
                // An exception, such as one from loading the schema, is reported like a validation
                // event unless an event already recorded a message.
                if (m_bValidationSuccessful)
                    m_sValidationError = e.Message;
                m_bValidationSuccessful = false;
            }

            if (!m_bValidationSuccessful)
                m_log.LogErrorMessage(GetType().ToString(), "Validate", "XML failed validation: " + m_sValidationError);
            return m_bValidationSuccessful;
        }

        #endregion

        #region Extraction

        /// <summary>
        /// Reads every User of the document into m_lstPTUserData. A new user without a token policy
        /// gets the default one (any token, password).
        /// </summary>
        public void ExtractUserData(bool bNewUser)
        {
            m_log.LogTraceInMessage(GetType().ToString(), "ExtractUserData", "Started");
            m_lstPTUserData.Clear();

            // Finds User elements at any depth in the document.
            foreach (XmlNode xnUser in m_xDoc.SelectNodes("//" + pt(enNodes.User.ToString()), NSMgr))
            {
                PTUserData ptUser = new PTUserData();
                // InnerText turns "UserID/SID" into "pt:UserID/pt:SID"; a missing element gives
                // null.
                ptUser.m_sSID = InnerText(xnUser, enNodes.UserID + "/" + enUserNode.SID);
                ptUser.m_sUserName = InnerText(xnUser, enNodes.UserID + "/" + enUserNode.Name);
                ptUser.m_sNTDomain = InnerText(xnUser, enNodes.UserID + "/" + enUserNode.Domain);
                ptUser.m_sFullName = InnerText(xnUser, enNodes.UserID + "/" + enUserNode.FullName);
                // A missing blob stays null. Invalid base64 throws out of this method, leaving the
                // users read before this one in the list.
                ptUser.m_abySpareKeyBlob = Base64(InnerText(xnUser, enNodes.SpareKeyBlob.ToString()));

                string sRule = InnerText(xnUser, enNodes.MultiFactorRule.ToString());
                // Any MultiFactorRule element, even an empty one, gives the user an explicit
                // policy.
                bool bPolicyGiven = (sRule != null);
                // Collects the bits of the enabled tokens across all Token elements of this user.
                byte byTokens = 0;
                foreach (XmlNode xnToken in xnUser.SelectNodes(pt(enNodes.Tokens.ToString()) + "/" + pt(enNodes.Token.ToString()), NSMgr))
                {
                    // a Token holds one or more Name, each followed by its Status and Credential
                    byte byToken = 0;
                    // Children are read in document order; byToken holds the last Name seen, so
                    // each Status and Credential applies to the Name before it. Before any Name,
                    // byToken is 0 and they set no bits.
                    foreach (XmlNode xnChild in xnToken.ChildNodes)
                    {
                        if (xnChild.NodeType != XmlNodeType.Element)
                            continue;
                        if (xnChild.LocalName == enNodes.Name.ToString())
                        {
                            // An unknown name gives 0, so its Status and Credential set no bits
                            // and no credential is stored.
                            byToken = TokenBit(xnChild.InnerText);
                        }
                        else if (xnChild.LocalName == enNodes.Status.ToString())
                        {
                            // Any Status, even one that isn't Enabled, gives the user an explicit
                            // policy, which may then carry zero token bits.
                            bPolicyGiven = true;
                            if (xnChild.InnerText == enStatusValue.Enabled.ToString())
                                byTokens |= byToken;
                        }
                        else if (xnChild.LocalName == enNodes.Credential.ToString())
                        {
                            // A smart card credential only sets bit 0x04; its text is not kept.
                            // When a token appears twice, the last credential wins.
                            ptUser.m_uiTokenMask |= byToken;
                            if (byToken == 0x01)
                                ptUser.m_abyPassword = Base64(xnChild.InnerText);
                            else if (byToken == 0x02)
                                ptUser.m_abyFingerprint = Base64(xnChild.InnerText);
                        }
                    }
                }

                if (bPolicyGiven)
                {
                    // The rule byte is 1 only when the text equals the name of
                    // enMultiFactorRuleValue.Two, otherwise 0, also when the rule is absent.
                    // Example: rule Two with Password and Fingerprint Enabled gives {1, 0x03}.
                    byte byRule = (sRule == enMultiFactorRuleValue.Two.ToString()) ? (byte)1 : (byte)0;
                    ptUser.m_abyPerUserTokenPolicy = new byte[] { byRule, byTokens };
                }
                else if (bNewUser)
                {
                    // A user that isn't new and has no policy keeps null, which SetPTUserUUK
                    // passes on unchanged.
                    ptUser.m_abyPerUserTokenPolicy = (byte[])s_abyDefaultUserTokenPolicy.Clone();
                }

                m_lstPTUserData.Add(ptUser);
                m_log.LogFormatInformationMessage(GetType().ToString(), "ExtractUserData", "User '{0}' ({1}) extracted", ptUser.prop_sDisplayUserName, ptUser.m_sSID);
            }

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "ExtractUserData", "Completed with {0} users", m_lstPTUserData.Count);
        }

        /// <summary>
        /// Reads the SpareKey status and override that the document asks for.
        /// </summary>
        public void ExtractSpareKeyData()
        {
            // Only the first match of each path is read.
            XmlNode xnStatus = m_xDoc.SelectSingleNode(DpmBiosHPSpareKeyPolicyStatusXpath, NSMgr);
            XmlNode xnOverride = m_xDoc.SelectSingleNode(DpmBiosHpSpareKeyOverrideXpath, NSMgr);
            // An empty element yields an empty string, which SetBit treats like an absent one.
            m_sSpareKeyStatus = (xnStatus == null) ? null : xnStatus.InnerText;
            m_sSpareKeyOverride = (xnOverride == null) ? null : xnOverride.InnerText;
            m_log.LogFormatInformationMessage(GetType().ToString(), "ExtractSpareKeyData", "SpareKey status '{0}', override '{1}'", m_sSpareKeyStatus, m_sSpareKeyOverride);
        }

        private string InnerText(XmlNode xnParent, string sRelativePath)
        {
            // Each step gets the pt prefix so that the relative path resolves through NSMgr.
            string[] asNames = sRelativePath.Split('/');
            for (int i = 0; i < asNames.Length; i++)
                asNames[i] = pt(asNames[i]);
            XmlNode xn = xnParent.SelectSingleNode(string.Join("/", asNames), NSMgr);
            return (xn == null) ? null : xn.InnerText;
        }

        private static byte[] Base64(string sValue)
        {
            // Null passes through, so absent elements stay null.
            if (sValue == null)
                return null;
            try
            {
                // Trim drops the whitespace and line breaks that indented XML puts around the
                // text.
                return Convert.FromBase64String(sValue.Trim());
            }
            catch (FormatException)
            {
                throw new ChpqXmlException("Invalid base64 data in input XML: '" + sValue + "'");
            }
        }

        private static byte TokenBit(string sTokenName)
        {
            // These bits are the token mask bits that SetPTUserUUK documents.
            switch (sTokenName)
            {
                case TokenNameValue.Password: return 0x01;
                case TokenNameValue.Fingerprint: return 0x02;
                case TokenNameValue.SmartCard: return 0x04;
                default: return 0;
            }
        }

        #endregion

        #region BIOS Calls

        /// <summary>
        /// Writes the SpareKey status and override that the document asks for; the others bits and the version stay.
        /// </summary>
        public uint SetSpareKeyPolicy()
        {
            m_log.LogTraceInMessage(GetType().ToString(), "SetSpareKeyPolicy", "Started");
            uint uiResult = 0;

            // Without either value, the BIOS is neither read nor written and the method returns 0.
            if (m_sSpareKeyStatus != null || m_sSpareKeyOverride != null)
            {
                byte[] abyFeatures;
                uiResult = m_wmi.GetHPSpareKeyFeatures(out abyFeatures);
                // A result of 0x31 from the read is treated as "no features yet": the new value
                // starts from four zero bytes.
                if (uiResult == 0x31)
                {
                    abyFeatures = new byte[4];
                    uiResult = 0;
                }
                if (uiResult == 0)
                {
                    byte[] abyNewFeatures = new byte[4];
                    // Up to four bytes are copied; a shorter array is zero-padded and a longer one
                    // truncated. Only byte 0 changes: 0x01 follows the override and 0x02 the
                    // status. Example: 0x02 with override Enabled and status Disabled gives
                    // (0x02|0x01)&~0x02 = 0x01.
                    Array.Copy(abyFeatures, abyNewFeatures, Math.Min(abyFeatures.Length, 4));
                    abyNewFeatures[0] = SetBit(abyNewFeatures[0], 0x01, m_sSpareKeyOverride);
                    abyNewFeatures[0] = SetBit(abyNewFeatures[0], 0x02, m_sSpareKeyStatus);
                    if (prop_bSaveXML)
                        DearAby(abyNewFeatures, GetType().Name + "_abySpareKeyFeatures.txt");
                    uiResult = m_wmi.SetHPSpareKeyFeatures(abyNewFeatures);
                }
                // A failed read or write is logged, and its code is returned.
                if (uiResult != 0)
                    m_log.LogFormatErrorMessage(GetType().ToString(), "SetSpareKeyPolicy", "SpareKey features not set: 0x{0:X}", uiResult);
            }
            else
            {
                m_log.LogInformationMessage(GetType().ToString(), "SetSpareKeyPolicy", "No SpareKey policy in input XML.");
            }

            m_log.LogTraceOutMessage(GetType().ToString(), "SetSpareKeyPolicy", "Completed with " + uiResult.ToString("X"));
            return uiResult;
        }

        private static byte SetBit(byte byValue, byte byBit, string sStatus)
        {
            // Enabled sets the bit, Disabled clears it, and any other text, including null, leaves
            // it unchanged.
            if (sStatus == enStatusValue.Enabled.ToString())
                return (byte)(byValue | byBit);
            if (sStatus == enStatusValue.Disabled.ToString())
                return (byte)(byValue & ~byBit);
            return byValue;
        }

        /// <summary>
        /// Writes the default system policy (one-step logon, OS domain) to a BIOS that has none.
        /// </summary>
        public uint EnsureSystemPolicyIsSet()
        {
            byte[] abyPolicy;
            uint uiResult = m_wmi.GetSystemPolicy(out abyPolicy);
            // Only a result of 38 leads to writing the default; any other result is returned as
            // read.
            if (uiResult == 38)
            {
                m_log.LogInformationMessage(GetType().ToString(), "EnsureSystemPolicyIsSet", "System policy not set. Setting to default.");
                uiResult = m_wmi.SetSystemPolicy((byte[])s_abyDefaultSystemPolicy.Clone());
            }
            m_log.LogFormatInformationMessage(GetType().ToString(), "EnsureSystemPolicyIsSet", "Completed with 0x{0:X}", uiResult);
            return uiResult;
        }

        public byte enManageUserActionsToByte(enManageUserActions eAction)
        {
            switch (eAction)
            {
                // Add and AddUser map to the same command, Delete and RemoveUser to another, and
                // every other action modifies an existing user.
                case enManageUserActions.Add:
                case enManageUserActions.AddUser:
                    return (byte)enSetUserCommand.AddNew;
                case enManageUserActions.Delete:
                case enManageUserActions.RemoveUser:
                    return (byte)enSetUserCommand.Delete;
                default:
                    return (byte)enSetUserCommand.ModifyExisting;
            }
        }

        /// <summary>
        /// Adds, changes or deletes the BIOS user of ptUser.
        /// </summary>
        public uint SetPTUser(enManageUserActions eAction, PTUserData ptUser)
        {
            // The token mask is turned into four bytes here and back into a UInt32 in SetPTUserUUK
            // with the same BitConverter, so it round-trips.
            return SetPTUserUUK(enManageUserActionsToByte(eAction), BitConverter.GetBytes(ptUser.m_uiTokenMask), ptUser.m_sSID,
                ptUser.m_sUserName, ptUser.m_sNTDomain, ptUser.m_sFullName, ptUser.m_abyPassword, ptUser.m_abyFingerprint,
                ptUser.m_abyPerUserTokenPolicy, ptUser.m_abySpareKeyBlob, prop_bSaveXML);
        }

        /// <summary>
        /// Sends a user command to the BIOS (Unified User Key interface).
        /// </summary>
        /// <param name="byAction">enSetUserCommand</param>
        /// <param name="abyTokenMask">UInt32 of the token bits whose credentials this call enrolls (0x01 password, 0x02 fingerprint, 0x04 smart card)</param>
        /// <param name="abyPassword">password credential, with bit 0x01</param>
        /// <param name="abyFingerprint">fingerprint credential, with bit 0x02 (a smart card keeps its own)</param>
        /// <param name="abyPerUserTokenPolicy">multi-factor rule and token bits; null keeps the user's policy</param>
        /// <param name="bSaveUserData">saves the command's data in the logging location</param>
        public uint SetPTUserUUK(byte byAction, byte[] abyTokenMask, string sSID, string sUserName, string sNTDomain, string sFullName,
            byte[] abyPassword, byte[] abyFingerprint, byte[] abyPerUserTokenPolicy, byte[] abySpareKeyBlob, bool bSaveUserData)
        {
            m_log.LogFormatTraceInMessage(GetType().ToString(), "SetPTUserUUK", "Started action {0} for {1}", byAction, sSID);

            if (bSaveUserData)
            {
                DearAby(abyTokenMask, GetType().Name + "_abyTokenMask.txt");
                DearAby(abyPerUserTokenPolicy, GetType().Name + "_abyPerUserTokenPolicy.txt");
            }
            // A null mask sends 0; BitConverter.ToUInt32 throws when the array holds fewer than
            // four bytes.
            uint uiTokenMask = (abyTokenMask == null) ? 0 : BitConverter.ToUInt32(abyTokenMask, 0);
            uint uiResult = m_wmi.SetPTUserUUK(byAction, uiTokenMask, sSID, sUserName, sNTDomain, sFullName,
                abyPassword, abyFingerprint, abyPerUserTokenPolicy, abySpareKeyBlob);

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "SetPTUserUUK", "Completed with 0x{0:X}", uiResult);
            return uiResult;
        }

        #endregion
    }

    /// <summary>
    /// A user as an input document gives it.
    /// </summary>
    public class PTUserData
    {
        /// <summary>
        /// Each field is null when the input document lacks its element.
        /// </summary>
        public string m_sSID;
        public string m_sUserName;
        public string m_sNTDomain;
        public string m_sFullName;
        public byte[] m_abyPerUserTokenPolicy;
        public byte[] m_abySpareKeyBlob;
        public byte[] m_abyPassword;
        public byte[] m_abyFingerprint;
        /// <summary>
        /// Bits of the tokens for which the document gave a Credential.
        /// </summary>
        public uint m_uiTokenMask;

        public string prop_sSID
        {
            get { return m_sSID; }
        }

        public string prop_sDisplayUserName
        {
            get
            {
                if (string.IsNullOrEmpty(m_sUserName))
                    return m_sSID;
                return string.IsNullOrEmpty(m_sNTDomain) ? m_sUserName : m_sNTDomain + "\\" + m_sUserName;
            }
        }

        public byte[] prop_abyPerUserTokenPolicy
        {
            get { return m_abyPerUserTokenPolicy; }
        }

        public byte[] prop_abySpareKeyBlob
        {
            get { return m_abySpareKeyBlob; }
        }
    }
}
