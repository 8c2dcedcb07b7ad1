/*
 * Builds the XML reply that reports what the System BIOS can do for PT: the authentication tokens
 * it supports, the SpareKey version and the public key size. The constructor sets up logging,
 * policy and a CBiosWmi instance, and a failure there surfaces as a ChpqException. GetCapabilities
 * then reloads the document from an embedded template, reads the SpareKey version (writing BIOS
 * defaults first when the read returns 0x31), appends Token elements, sets PublicKeySize and
 * validates the result. m_sSpareKeyVersion is shared state: it is filled during the version step
 * and copied into the SpareKey Version element later, so the version step must run before the
 * token step.
 */
using System;
using System.Xml;

using HpProtectTools.PTLog;
using HpProtectTools.PTCommon;
using HpProtectTools.PTCommon.Xml;
using PTHostServices.PTCommon.NET.BIOS;

namespace BIOSDomain
{
    public class CXmlDPMGetCapabilities : CDPM_GetCapabilitiesOutput
    {
        #region Constants
        /// <summary>
        /// Key sizes written to PublicKeySize and to the policy: 2048 when the BIOS reports
        /// SpareKey 2.0 capability, otherwise 1024.
        /// </summary>
        private const int PUBLICKEY2048 = 2048;
        private const int PUBLICKEY1024 = 1024;
        #endregion

        #region Class Members

        /// <summary>
        /// All three are set once by DoInit. Later methods call m_log and m_wmi without null
        /// checks, because a failed DoInit throws out of the constructor.
        /// </summary>
        private CPTLog m_log = null;
        private HpProtectTools.PTPolicy.CPTPolicy m_cPTPolicy = null;
        private CBiosWmi m_wmi = null;

        #endregion

        #region Constructor

        /// <summary>
        /// BIOS domain constructor.
        /// </summary>
        /// <param name="xDoc">XmlDocument of static BIOS domain data</param>
        public CXmlDPMGetCapabilities(XmlDocument xDoc)
            : base(xDoc)
        {
            // Any failure inside DoInit is rethrown as a ChpqException, so no instance exists
            // without logging, policy and WMI access.
            DoInit();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// SpareKey version reported by the System BIOS
        /// </summary>
        public string prop_sHPSpareKeyVersion
        {
            get { return m_sSpareKeyVersion; }
        }

        /// <summary>
        /// Holds "major.minor". It stays empty until GetHPSpareKeyFeatures succeeds or
        /// SetDefaultHPSpareKey sets it to "1.5".
        /// </summary>
        private string m_sSpareKeyVersion = string.Empty;

        /// <summary>
        /// Filled by CPTLog.SetLoggingLocation in DoInit. Used as the folder prefix when the XML is
        /// saved for diagnostics.
        /// </summary>
        private string m_sLogPath = string.Empty;

        /// <summary>
        /// Initializes logging, policy and WMI access to the System BIOS
        /// </summary>
        private void DoInit()
        {
            try
            {
                // Every exception in this block, including the ChpqExceptions thrown here, ends in
                // the catch below. The caller sees only the one "Unable to communicate with System
                // BIOS" message.
                m_log = CPTLog.GetLog();
                if (null == m_log)
                {
                    throw new ChpqException("Unable to instantiate logging");
                }

                m_log.LogTraceInMessage(this.GetType().ToString(), "DoInit", "Started");

                CPTLog.SetLoggingLocation(ref m_sLogPath);
                
                m_cPTPolicy = HpProtectTools.PTPolicy.CPTPolicy.GetPolicy(HpProtectTools.PTPolicy.CPTPolicy.enPolicyType.PT2007, m_log);
                if (null == m_cPTPolicy)
                {
                    throw new ChpqException("Can't instantiate Policy");
                }

                m_wmi = new CBiosWmi(false);
                if (null != m_wmi)
                {
                    m_log.LogFormatInformationMessage(this.GetType().ToString(), "DoInit", "Instantiate WMI successful");
                }
                else
                {
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "m_wmi is null");
                    throw new ChpqException("wmi is null");
                }
            }
            catch (Exception)
            {
                // m_log may still be null if GetLog itself failed, so it is checked before use.
                if (null != m_log)
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "Unable to communicate with System BIOS");
                throw new ChpqException("Unable to communicate with System BIOS");
            }

            // Reached only when every step above succeeded, because the catch always rethrows.
            m_log.LogFormatTraceOutMessage(this.GetType().ToString(), "DoInit", "Completed");
        }

        /// <summary>
        /// Property to determine if log files should be saved
        /// </summary>
        private bool prop_bSaveXML
        {
            get
            {
                // Saving is on only when a policy object exists and it reports XML saving as
                // enabled.
                if ((null != m_cPTPolicy) && m_cPTPolicy.BIsSavingXMLEnabled)
                    return true;
                else
                    return false;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Iteratively queries for System BIOS capabilities for PT such as:
        /// - Authentication Tokens supported
        /// - HP SpareKey Version
        /// - Public Key size
        /// </summary>
        /// <param name="pbstrError">Error Message</param>
        /// <returns>HRESULT</returns>
        public int GetCapabilities(ref string pbstrError)
        {
            // Steps run in a fixed order: reload the template, read the SpareKey version, add
            // tokens, set the key size, then validate. A nonzero version result skips every later
            // step and is returned as is. The pbstrError parameter is not written.
            m_log.LogTraceInMessage(this.GetType().ToString(), "GetCapabilities", "Started");

            int hResult = (int)enHS_RETURN_CODES.PT_UNKNOWN;

            // Returns false when the template cannot be loaded. The result then stays PT_UNKNOWN
            // and nothing else runs.
            if (GetCapabilitiesOutputDefault())
            {
                try
                {
                    hResult = GetSpareKeyVersion();
                    if (hResult == 0)
                    {
                        // The token result becomes the method's result unless validation fails.
                        // The key size result is only logged and does not change it. Example:
                        // tokens return 0 and key size returns 0x15, so GetCapabilities still
                        // returns 0.
                        hResult = SetTokenSupport();
                        int iPKResult = SetPublicKeySize();
                        if (iPKResult != 0)
                        {
                            m_log.LogErrorMessage(this.GetType().ToString(), "GetCapabilities", "Error setting public key size: 0x" + iPKResult.ToString("X"));
                        }
                        if (this.Validate())
                        {
                            m_log.LogInformationMessage(this.GetType().ToString(), "GetCapabilities", "XML is Validated");

                            if (this.prop_bSaveXML)
                            {
                                // The file name uses the root element's name, so each save
                                // overwrites the previous file of the same name.
                                m_xDoc.Save(m_sLogPath + "\\BIOSDomain" + m_xDoc.DocumentElement.Name + ".xml");
                            }
                        }
                        else
                        {
                            // A validation failure replaces any earlier token result with
                            // PT_INVALID_XML.
                            hResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                            m_log.LogErrorMessage(this.GetType().ToString(), "GetCapabilities", "XML failed validation: " + this.ValidationError);
                            if (this.prop_bSaveXML)
                            {
                                m_xDoc.Save(m_sLogPath + "\\BIOSDomain_DPM_GetCapabilities_Invalid.xml");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string sErrorMessage = "Exception: occurred" + e.Message;
                    m_log.LogErrorMessage(this.GetType().ToString(), "GetCapabilities", sErrorMessage);
                    // An exception from any step maps to PT_EXCEPTION. Its message goes only to
                    // the log.
                    hResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
                }
            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "GetCapabilities", "Completed: " + hResult.ToString("X"));
            return hResult;
        }

        /// <summary>
        /// Loads the default GetCapabilities output XML from the resources
        /// </summary>
        /// <returns></returns>
        private bool GetCapabilitiesOutputDefault()
        {
            bool bResult = false;

            try
            {
                // Resetting from the template on every call means that repeated GetCapabilities
                // calls do not add Token elements a second time. XmlDocument.LoadXml replaces the
                // whole document content.
                string sDPM_GetCapabilitiesOutputXML = Properties.Resources.DPM_GetCapabilitiesOutput;
                m_xDoc.LoadXml(sDPM_GetCapabilitiesOutputXML);
                // Hands the reloaded document back to the base class before XPath lookups and
                // Validate use it.
                this.SetXmlDocument(m_xDoc);
                bResult = true;
            }
            catch (Exception e)
            {
                bResult = false;
                string sErrorMessage = e.Message;
                m_log.LogErrorMessage(this.GetType().ToString(), "GetCapabilitiesOutputDefault", "Exception occurred: " + e.Message);
            }
            return bResult;
        }

        /// <summary>
        /// Get the SpareKey version installed on the system.
        /// </summary>
        /// <returns> GetSpareKeyVersion Result</returns>
        public int GetSpareKeyVersion()
        {
            m_log.LogTraceInMessage(this.GetType().ToString(), "GetSpareKeyVersion", "Started");

            // Stays PT_UNKNOWN when no WMI object exists.
            int hResult = (int)enHS_RETURN_CODES.PT_UNKNOWN;

            if (null != m_wmi)
            {
                hResult = GetHPSpareKeyFeatures();
                // Only the result 0x31 leads to writing the defaults. The result of that write
                // then replaces it. Any other nonzero result is returned unchanged.
                if (0x31 == hResult)
                {
                    hResult = SetDefaultHPSpareKey();
                }
            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "GetSpareKeyVersion", "Completed " + hResult.ToString("X"));
            return hResult;
        }

        /// <summary>
        /// Call GetHPSpareKeyFeatures on the System BIOS to get version of 
        /// Spare Key on the platform
        /// </summary>
        public int GetHPSpareKeyFeatures()
        {
            byte[] abySpareKey = null;
            // On success, the code expects the returned array to hold at least three bytes. Byte 1
            // is read as the major version and byte 2 as the minor version. Byte 0 is not read
            // here.
            int iResult = (int)m_wmi.GetHPSpareKeyFeatures(out abySpareKey);
            if (iResult == 0)
            {
                int iVersionMajor = 0, iVersionMinor = 0;
                // When both version bytes are zero, version 1.5 is assumed instead of reporting
                // "0.0".
                if (abySpareKey[1] == 0x00 && abySpareKey[2] == 0x00)
                {
                    iVersionMajor = 1;
                    iVersionMinor = 5;
                    m_log.LogInformationMessage(this.GetType().ToString(), "GetHPSpareKeyFeatures", "SpareKey version fields not populated in BIOS.  Defaulting to 1.5");
                }
                else
                {
                    iVersionMajor = abySpareKey[1];
                    iVersionMinor = abySpareKey[2];
                    m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetHPSpareKeyFeatures", "SpareKey version in BIOS: {0}.{1}", iVersionMajor.ToString(), iVersionMinor.ToString());
                }
                // Example: bytes {?, 2, 0} give "2.0". Both bytes zero give "1.5". Each byte
                // prints as a decimal number from 0 to 255.
                m_sSpareKeyVersion = string.Format("{0}.{1}", iVersionMajor.ToString(), iVersionMinor.ToString());
            }
            return iResult;
        }

        /// <summary>
        /// Sets default SpareKey values to system BIOS.
        /// 
        /// For new platforms or new BIOS code of older platforms,
        /// we want to explicitly set the HP SpareKey defaults to
        /// be ignored by the BIOS Guard (code value 03=DEFAULTS_IGNORE).
        /// This should only be done once which is why it is called
        /// from GetSpareKeyVersion when the result is 0x31.
        /// 
        /// BIOS GUARD MEMO:
        /// If supported, and not currently enabled, the legacy defaults should
        /// be set to ignore. This should occur during the first system power-on.
        /// After the BIOS complete initialization and disables the SMI's, the legacy
        /// defaults would be locked, and could no longer be changed.
        /// </summary>
        /// <returns></returns>
        private int SetDefaultHPSpareKey()
        {
            int hResult = (int)enHS_RETURN_CODES.PT_NULL_OBJECT;
            // Only byte 0 carries a value. The three remaining bytes are zero.
            byte[] byReq = new byte[4] { 0x03, 0x00, 0x00, 0x00 };
            hResult = (int)m_wmi.SetHPSpareKeyFeatures(byReq);
            if (0 != hResult)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetDefaultHPSpareKey", "Unable to set the HP SPareKey defaults: Ret Code : 0x{0}", hResult);
            }
            else
            {
                // The version is set to "1.5" only after the write succeeds. It is not read back
                // from the BIOS.
                m_sSpareKeyVersion = "1.5";
            }
            return hResult;
        }

        /// <summary>
		/// Add contents of _SupportedTokenValues to TokenSupport xml fragment
        /// </summary>
        /// <returns> Method Result </returns>
        private int SetTokenSupport()
        {
            // Tokens are added in the order Password, Fingerprint, SmartCard, then SpareKey.
            // Adding stops at the first nonzero result, and that result is returned.
            m_log.LogTraceInMessage(this.GetType().ToString(), "SetTokenSupport", "Started");
            int iResult = 0;
            XmlNode xnTokens = null;

            try
            {
                //Make sure we're using the Xml document and not the WmiClassDef one
                xnTokens = SelectTokenSupportTokensNode();

                // A missing Tokens element in the loaded template gives PT_INVALID_XML, and no
                // token is added.
                if (xnTokens != null)
                {
					//Password
                    if (m_wmi.bPasswordCapability)
                    {
                        iResult = AddTokenNode(xnTokens, TokenNameValue.Password);
                    }
					//Fingerprint
                    if (0 == iResult && m_wmi.bFingerprintCapability)
                    {
                        iResult = AddTokenNode(xnTokens, TokenNameValue.Fingerprint);
                    }
					//SmartCard
                    if (0 == iResult && m_wmi.bJavaCardCapability)
                    {
                        iResult = AddTokenNode(xnTokens, TokenNameValue.SmartCard);
                    }
					//HPSpareKey 2.0
                    if (0 == iResult)
                    {
                        // SpareKey 2.0 capability takes precedence: at most one SpareKey token is
                        // added, and only the plain SpareKey token gets a Version child.
                        if (m_wmi.prop_bSK20Capability)
                        {
                            iResult = AddTokenNode(xnTokens, TokenNameValue.SpareKey_2_0);
                        }
                        else if (m_wmi.bHPSpareKeyCapability)
                        {
                            iResult = AddTokenNode(xnTokens, TokenNameValue.SpareKey);
                        }
                    }
                }
                else
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetTokenSupport", "Error selecting Tokens node");
                    iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML; //E_INPUT_XML_INVALID
                }
            }
            catch (Exception e)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetTokenSupport", "Exception: '{0}'", e.Message);
                iResult = 0x00000012; //E_ERROR_SETSUPPORTEDTOKENSVALUES
            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "SetTokenSupport", "Completed");

            return iResult;
        }

        /// <summary>
        /// Function to add a Token element with the name sToken
        /// Additionally it will add the necessary information for certain tokens.
        /// </summary>
        /// <param name="xnTokens"></param>
        /// <param name="sToken"></param>
        /// <returns></returns>
        private int AddTokenNode(XmlNode xnTokens, string sToken)
        {
            // Builds Token with a Name child, both in m_sNamespace, and appends it to xnTokens.
            // Returns 0 on success, PT_INVALID_XML if an element cannot be created, and 0x12 on an
            // exception.
            int iResult = 0;

            bool bOkToAdd = true;

            try
            {
                XmlNode xnToken = m_xDoc.CreateElement(enNodes.Token.ToString(), m_sNamespace);
                if (null != xnToken)
                {
                    XmlNode xnName = m_xDoc.CreateElement(enNodes.Name.ToString(), m_sNamespace);
                    if (null != xnName)
                    {
                        // The name is written exactly as passed in. The case is ignored only in
                        // the SpareKey comparison below.
                        xnName.InnerText = sToken;
                        xnToken.AppendChild(xnName);

                        //If SpareKey, add the version information from BIOS
                        if (sToken.ToLowerInvariant() == TokenNameValue.SpareKey.ToLowerInvariant())
                        {
                            // Adds a Version child carrying prop_sHPSpareKeyVersion, so
                            // GetSpareKeyVersion must have run first or the element is empty.
                            XmlNode xnVersion = m_xDoc.CreateElement(enNodes.Version.ToString(), m_sNamespace);
                            if (null != xnVersion)
                            {
                                xnVersion.InnerText = this.prop_sHPSpareKeyVersion;
                                xnToken.AppendChild(xnVersion);
                                xnTokens.AppendChild(xnToken);
                            }
                            else
                            {
                                m_log.LogFormatErrorMessage(this.GetType().ToString(), "AddTokenNode", "Error creating Version node for SpareKey token");
                                iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                                // Clearing bOkToAdd keeps the half-built token out of the Tokens
                                // list.
                                bOkToAdd = false;
                            }
                        }

                        if (bOkToAdd)
                        {
                            xnTokens.AppendChild(xnToken);
                            m_log.LogFormatInformationMessage(this.GetType().ToString(), "AddTokenNode", "Successfully created and added Token node for {0} token", sToken);
                        }
                    }
                    else
                    {
                        m_log.LogFormatErrorMessage(this.GetType().ToString(), "AddTokenNode", "Error creating Name node for {0} token", sToken);
                        iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                    }
                }
                else
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "AddTokenNode", "Error creating Token node for {0} token", sToken);
                    iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                }
            }
            catch (Exception e)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "AddTokenNode", "Exception: '{0}'", e.Message);
                iResult = 0x00000012; //E_ERROR_SETSUPPORTEDTOKENSVALUES
            }

            return iResult;
        }

        /// <summary>
        /// Create or update the PublicKeySize element based on
        /// BIOS capabilities.
        /// </summary>
        /// <returns></returns>
        private int SetPublicKeySize()
        {
            // The result is decided at the end of the method: 0 when a PublicKeySize element was
            // found or created, otherwise 0x15.
            int hr = 0;
            XmlNode xnPublicKeySize = null;

            try
            {
                // Looks for SystemCapabilities/PublicKeySize anywhere in the document. If it is
                // not there, the element is created below.
                xnPublicKeySize = m_xDoc.SelectSingleNode("//" + pt(enNodes.SystemCapabilities.ToString()) + "/" + pt(enNodes.PublicKeySize.ToString()), NSMgr);
            }
            catch (Exception e)
            {
                xnPublicKeySize = null;
                hr = 0x2B; //E_INPUT_XML_INVALID_SYSTEMCAPABILITIES
                m_log.LogInformationMessage(this.GetType().ToString(), "SetPublicKeySize", "Will try to create the node, Exception: " + e.Message);
            }
            // Both "not found" and "lookup threw" reach this branch.
            if (xnPublicKeySize == null)
            {
                try
                {
                    //Try to insert PublicKeySize
                    XmlNode xnSystemCapabilities = m_xDoc.SelectSingleNode("//" + pt(enNodes.SystemCapabilities.ToString()), NSMgr);
                    if (xnSystemCapabilities == null)
                        throw new ChpqException("SystemCapabilities node not found");
                    // The new element uses NSMgr's default namespace, so the same XPath lookups
                    // can find it.
                    xnPublicKeySize = m_xDoc.CreateElement(enNodes.PublicKeySize.ToString(), NSMgr.DefaultNamespace);
                    if (xnPublicKeySize == null)
                        throw new ChpqException("Unable to create new PublicKeySize node");
                    // Appended as the last child of SystemCapabilities. Any existing child order
                    // in the template is left unchanged.
                    xnSystemCapabilities.AppendChild(xnPublicKeySize);
                }
                catch (Exception e)
                {
                    xnPublicKeySize = null;
                    hr = 0x15; //E_XML_NODE_CREATION_FAILED
                    m_log.LogErrorMessage(this.GetType().ToString(), "SetPublicKeySize", "FAILED, Exception: " + e.Message);
                }

            }
            if (xnPublicKeySize == null)
                hr = 0x15; //E_XML_NODE_CREATION_FAILED
            else
            {
                //Assume 1024, but adjust if necessary
                hr = 0;
                int iPublicKeySize = 0;
                // The same capability flag that picks the SpareKey 2.0 token picks 2048. Otherwise
                // the size is 1024.
                if (m_wmi.prop_bSK20Capability)
                {
                    iPublicKeySize = PUBLICKEY2048;
                }
                else
                {
                    iPublicKeySize = PUBLICKEY1024;
                }

                xnPublicKeySize.InnerText = iPublicKeySize.ToString();
                if (null != m_cPTPolicy)
                {
                    // Keeps the policy's PublicKeyLength the same as the size reported in the XML.
                    m_cPTPolicy.PublicKeyLength = iPublicKeySize;
                }
            }

            return hr;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Select TokenSupport/Tokens node from input XML document.
        /// </summary>
        /// <returns> Tokens node; null if not found</returns>
        private XmlNode SelectTokenSupportTokensNode()
        {
            XmlNode xnTokens = null;

            try
            {
                // Searches for SystemCapabilities/TokenSupport/Tokens anywhere in the document
                // through NSMgr and takes the first match. Returns null when the path is absent or
                // the query throws.
                xnTokens = m_xDoc.SelectSingleNode(@"//" + pt(enNodes.SystemCapabilities.ToString()) + @"/" + pt(enNodes.TokenSupport.ToString()) + @"/" 
                    + pt(enNodes.Tokens.ToString()), NSMgr);
            }
            catch (Exception e)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SelectTokenSupportTokens", "Exception: {0}", e.Message);
                xnTokens = null;
            }

            return xnTokens;
        }
        #endregion
    }
}
