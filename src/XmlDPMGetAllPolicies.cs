/*
 * Reads policy settings from the system BIOS through a CBiosWmi object and writes them into an XML
 * output document whose layout comes from an embedded default template. The constructor must
 * obtain a log, a DPM policy object and the BIOS object, or it throws. GetAllPolicies then reloads
 * the template and fills it in a fixed order: spare-key flags, then the system policy that drives
 * the SSO status, then one User element per BIOS user with its multi-factor rule and token states.
 * When the spare-key or system-policy read returns particular status codes, defaults are written
 * to the BIOS and used instead. The finished document is checked against the schema and, when the
 * policy allows it, saved to the log folder.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Resources;
using HpProtectTools.PTLog;
using HpProtectTools.PTPolicy;
using HpProtectTools.PTCommon;
using HpProtectTools.PTCommon.Xml;
using HpProtectTools.PTServiceSupport.Xml;
using HpProtectTools.PTCommon.Native;
using PTHostServices.PTCommon.NET.BIOS;

using BIOSDomain.Properties;

namespace BIOSDomain
{
    /// <summary>
    /// Builds on the base output class, which supplies m_xDoc, m_sNamespace, NSMgr, the XPath
    /// constants, Validate and ValidationError. Each instance keeps the spare-key flags it reads in
    /// its own fields between the steps of GetAllPolicies.
    /// </summary>
    public class CXmlDPMGetAllPolicies : CDPM_GetAllPoliciesOutput
    {

        /// <summary>
        /// A fixed storage path. Nothing in this class reads it except the prop_sStorageFile
        /// getter.
        /// </summary>
        private const string m_sFile = "c:\\PTANtemp\\BIOS_DPM_Storage.xml";

        /// <summary>
        /// Spare-key flags. Both start false. GetHPSpareKeyFeatures sets them from the BIOS data,
        /// SetDefaultHPSpareKey sets both to true after a successful default write, and the XML
        /// steps read them through the two properties below.
        /// </summary>
        private bool m_bSpareKeyOverride = false;
        private bool m_bSpareKeyEnabled = false;

        /// <summary>
        /// Set in DoInit. Most methods call it without a null check, so they depend on the
        /// constructor having completed.
        /// </summary>
        private CPTLog m_log;
        private CPTPolicy m_cPTPolicy = null;
        private CBiosWmi m_wmi;

        /// <summary>
        /// Returns the constant path above. No BIOS or file access happens here.
        /// </summary>
        public string prop_sStorageFile
        {
            get { return m_sFile; }
        }

        public bool prop_bHPSpareKeyOverridePolicy
        {
            get { return m_bSpareKeyOverride; }
        }

        public bool prop_bHPSpareKeyStatePolicy
        {
            get { return m_bSpareKeyEnabled; }
        }

        /// <summary>
        /// Filled by CPTLog.SetLoggingLocation through its ref parameter during DoInit. It is the
        /// folder that GetAllPolicies saves XML files into.
        /// </summary>
        private string m_sLogPath = string.Empty;

        /// <summary>
        /// Default constructor:
        /// </summary>
        /// <param name="xDoc"></param>
        public CXmlDPMGetAllPolicies(XmlDocument xDoc)
            : base(xDoc)
        {
            // Runs all setup in the constructor, so a failure here propagates out of construction
            // and no usable instance is returned.
            this.DoInit();
        }

        /// <summary>
        /// Obtains the log, the log folder, the DPM policy object and the BIOS object, in that
        /// order.
        /// </summary>
        private void DoInit()
        {
            // Every failure inside this block, including the ChpqExceptions thrown here on
            // purpose, is replaced by one ChpqException with a single generic message. Callers
            // cannot tell from the exception which step failed.
            try
            {
                m_log = CPTLog.GetLog();
                if (m_log == null)
                {
                    throw new ChpqException("Unable to instantiate logging");
                }
                m_log.LogTraceInMessage(this.GetType().ToString(), "DoInit", "Started");

                // Sets m_sLogPath through the ref argument. The two save paths in GetAllPolicies
                // are built from that value.
                CPTLog.SetLoggingLocation(ref m_sLogPath);

                m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.DPM);
                if (m_cPTPolicy == null)
                {
                    throw new ChpqException("Can't instantiate Policy");
                }

                // The constructor argument is passed as given. Its meaning depends on CBiosWmi and
                // is not visible here.
                m_wmi = new CBiosWmi(false);
                if (m_wmi != null)
                {
                    m_log.LogFormatInformationMessage(this.GetType().ToString(), "DoInit", "instantiate WMI successful");
                }
                else
                {
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "m_wmi is null");
                    throw new ChpqException("wmi is null");
                }
            }
            catch (Exception)
            {
                // A null check is needed because the log itself may be the part that failed, which
                // sends control here with m_log still null.
                if (m_log != null)
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "Unable to communicate with System BIOS");
                throw new ChpqException("Unable to communicate with System BIOS");
            }

            // Reached only when the try block completed, so m_log is non-null at this point.
            m_log.LogFormatTraceOutMessage(this.GetType().ToString(), "DoInit", "Completed");
        }

        /// <summary>
        /// Returns false when there is no policy object. Validated and invalid documents are only
        /// written to disk when the policy enables XML saving.
        /// </summary>
        private bool prop_bSaveXML
        {
            get
            {
                return (m_cPTPolicy != null) && (m_cPTPolicy.BIsSavingXMLEnabled);
            }
        }

        /// <summary>
        /// Loads default output xml
        /// </summary>
        /// <returns></returns>
        private bool GetAllPoliciesOutputDefault()
        {
            // Replaces the contents of m_xDoc with the embedded template and hands the reloaded
            // document back to the base class. Each GetAllPolicies call therefore starts from the
            // same empty layout and not from the previous call's output.
            bool bRetVal = false;
            try
            {
                string sBISDpmDataOut = BIOSDomain.Properties.Resources.DPM_GetAllPoliciesOutput;
                m_xDoc.LoadXml(sBISDpmDataOut);
                base.SetXmlDocument(m_xDoc);
                bRetVal = true;
            }
            catch (Exception ex)
            {
                // Any load or parse error is logged and reported as false. GetAllPolicies then
                // skips every BIOS read.
                bRetVal = false;
                m_log.LogErrorMessage(this.GetType().ToString(), "DPMLoadGetAllPoliciesOutputXml", "Exception occurred: " + ex.Message);
            }
            return bRetVal;
        }

        /// <summary>
        /// Get all policies from the BIOS and place them in the output xml
        /// </summary>
        /// <param name="pbstrError"></param>
        /// <returns></returns>
        public int GetAllPolicies(ref string pbstrError)
        {
            // Returns 0 only when the BIOS reads succeeded far enough and the document passed
            // validation. Other results are 0xFF when the template failed to load, the spare-key
            // or domain status when one of those steps failed, PT_INVALID_XML, or PT_EXCEPTION.
            m_log.LogTraceInMessage(this.GetType().ToString(), "GetAllPolicies", "Started");
            int iStatus = 0xFF;
            // If the template cannot be loaded, iStatus stays 0xFF and pbstrError is left
            // unchanged.
            if (GetAllPoliciesOutputDefault())
            {
                try
                {
                    //Get the spare key policies first. Otherwise, there will be no SetupPassword to authenticate the GetAllPoliciesOutput.
                    iStatus = GetSpareKeyPolicy();
                    // Each later step runs only when the one before returned 0. A non-zero
                    // spare-key or domain status is returned as is, and validation is skipped in
                    // that case.
                    if (iStatus == 0)
                    {
                        iStatus = GetDomainPolicy();
                        if (iStatus == 0)
                        {
                            // This result is replaced by the validation outcome below. A failed
                            // per-user read shows up only in the log and, through the missing User
                            // element, in the XML.
                            iStatus = GetUserTokenPolicy();

                            // Let's validate the xml against our validation schema before returning it to the caller.
                            if (this.Validate() == true)
                            {
                                iStatus = 0;
                                m_log.LogInformationMessage(this.GetType().ToString(), "GetAllPolicies", "XML is Validated");

                                if (prop_bSaveXML)
                                {
                                    // The file name includes the root element's name. For example,
                                    // a root named X is saved as "<log folder>\BIOSDomainX.xml".
                                    m_xDoc.Save(m_sLogPath + "\\" + "BIOSDomain" + m_xDoc.DocumentElement.Name + ".xml");
                                }
                            }
                            else
                            {
                                iStatus = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                                m_log.LogErrorMessage(this.GetType().ToString(), "GetAllPolicies", "XML failed validation: " + ValidationError);

                                if (prop_bSaveXML)
                                {
                                    // Invalid output is always saved under one fixed name, so each
                                    // invalid run overwrites the file from the previous one.
                                    m_xDoc.Save(m_sLogPath + "\\" + "BIOSDomain_DPM_GetAllPolicies_Invalid.xml");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions that escape the step methods arrive here. GetUserTokenPolicy
                    // and the node builders catch their own. The message is also returned to the
                    // caller through pbstrError.
                    string sErr = "Exception: occurred" + ex.Message;
                    m_log.LogErrorMessage(this.GetType().ToString(), "GetAllPolicies", sErr);
                    iStatus = (int)enHS_RETURN_CODES.PT_EXCEPTION;
                    pbstrError = sErr;
                }

            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "GetAllPolicies", "Completed: " + iStatus.ToString("X"));
            return iStatus;
        }

        /// <summary>
        /// Writes a fixed four-byte default block to the BIOS spare-key settings. On success it
        /// sets both flags to true, so the XML reports the spare key as enabled and overridden
        /// without a second read.
        /// </summary>
        private int SetDefaultHPSpareKey()
        {
            int iStatus = (int)enHS_RETURN_CODES.PT_NULL_OBJECT;
            byte[] byDataIn = { 0x3, 0x00, 0x00, 0x00 };

            // Unlike SetDefaultDomainPolicy, this does not check m_wmi for null, so its caller
            // must have checked it first. GetSpareKeyPolicy does.
            iStatus = (int)m_wmi.SetHPSpareKeyFeatures(byDataIn);
            if (iStatus != 0)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetDefaultHPSpareKey", "Unable to set the IXVEVO SPareKey defaults: Ret Code : 0x{0}", iStatus);
            }
            else
            {
                m_bSpareKeyEnabled = true;
                m_bSpareKeyOverride = true;                    
            }
            return iStatus;
        }

        /// <summary>
        /// Writes a fixed two-byte default system policy. When m_wmi is null nothing is written and
        /// PT_NULL_OBJECT is returned. Otherwise the BIOS status is returned and logged if
        /// non-zero.
        /// </summary>
        private int SetDefaultDomainPolicy()
        {
            int iStatus = (int)enHS_RETURN_CODES.PT_NULL_OBJECT;
            byte[] byDataIn = { 0x1, 0x4 };
            if (m_wmi != null)
            {
                iStatus = (int)m_wmi.SetSystemPolicy(byDataIn);
                if (iStatus != 0)
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetDefaultHPSpareKey", "Unable to set the IXVEVO SPareKey defaults: Ret Code : 0x{0}", iStatus.ToString("X"));
                }
            }
            return iStatus;
        }

        /// <summary>
        /// Adds one User element for each user the BIOS reports. Users whose policy read fails are
        /// logged and skipped, and the loop continues with the rest.
        /// </summary>
        private int GetUserTokenPolicy()
        {
            m_log.LogTraceInMessage(this.GetType().ToString(), "GetUserTokenPolicy", "Started");
            // With an empty user list, or when the list call returns false, status stays 0xFF.
            // With users, the result is the status of the last user's read only. For example, if
            // the first read fails and the last succeeds, the method returns 0.
            int status = 0xFF;
            try
            {
                //iterate through the available users
                byte[] byDataOut = null;
                Dictionary<string, CPTBiosUser> dictUsers;
                
                if (m_wmi.GetPTUsersList(out dictUsers))
                {
                    m_log.LogInformationMessage(this.GetType().ToString(), "GetUserTokenPolicy", "PT Users Count: " + dictUsers.Count);
                    if (dictUsers.Count > 0)
                    {
                        foreach (KeyValuePair<string, CPTBiosUser> userEntry in dictUsers)
                        {
                            byDataOut = null;
                            // byDataOut is reset before each call so that a failed read cannot
                            // leave the previous user's bytes in it.
                            status = (int)m_wmi.GetPerUserTokenPolicy(userEntry.Value.Sid, out byDataOut);
                            if (status == 0)
                            {
                                CreateXMLUserNode(userEntry.Value.Sid, byDataOut);
                            }
                            else
                            {
                                m_log.LogFormatErrorMessage(this.GetType().ToString(), "GetUserTokenPolicy", "m_wmi.GetUserTokenPolicy returned 0x{0:X}", status);
                            }
                        }
                    }
                    else
                    {
                        m_log.LogInformationMessage(this.GetType().ToString(), "GetUserTokenPolicy", "No PT users found in BIOS");
                    }
                }
                else
                {
                    m_log.LogErrorMessage(this.GetType().ToString(), "GetUserTokenPolicy", "m_wmi.GetPTUsersList() returned false.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown. User elements already appended stay in
                // the document.
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "GetUserTokenPolicy", "Exception: '{0}'", ex.Message);
            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "GetUserTokenPolicy", "Completed: " + status.ToString("X"));
            return status;
        }

        /// <summary>
        /// Create XML User node with the user's ID, Multi-Factor Rule and token policies.
        /// </summary>
        /// <param name="sSID"></param>
        /// <param name="abyUserTokenPolicy"></param>
        private void CreateXMLUserNode(string sSID, byte[] abyUserTokenPolicy)
        {
            // Builds the User element from the three child builders, in the order UserID,
            // MultiFactorRule, Tokens. Any builder that returns null, for example because the
            // policy array was too short, simply omits its child.
            m_log.LogTraceInMessage(this.GetType().ToString(), "CreateXMLUserNode", "Started");
            try
            {
                XmlNode userNode = m_xDoc.CreateElement(enNodes.User.ToString(), m_sNamespace);
                if (userNode != null)
                {
                    XmlNode userIDNode = CreateXMLUserIDNode(sSID);
                    if (userIDNode != null)
                    {
                        userNode.AppendChild(userIDNode);
                    }
                    XmlNode mfrNode = CreateXMLMFRNode(abyUserTokenPolicy);
                    if (mfrNode != null)
                    {
                        userNode.AppendChild(mfrNode);
                    }
                    XmlNode tokenPolicyNode = CreateXMLTokenPolicyNode(abyUserTokenPolicy);
                    if (tokenPolicyNode != null)
                    {
                        userNode.AppendChild(tokenPolicyNode);
                    }
                    
                    // The User element is attached only when the template has a UserSettings
                    // element under TokenPolicyCollection. Without one, the element is built and
                    // then discarded without a log entry.
                    XmlNode userSettingsNode = m_xDoc.SelectSingleNode("//" + pt(enNodes.TokenPolicyCollection.ToString()) + "/" + pt(enNodes.UserSettings.ToString()), NSMgr);
                    if (userSettingsNode != null)
                    {
                        userSettingsNode.AppendChild(userNode);
                    }
                }
                else
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLUserNode", "Error creating <User> node");
                }
            }
            catch (Exception ex)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLUserNode", "Exception: '{0}'", ex.Message);

            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "CreateXMLUserNode", "Completed");
        }

        /// <summary>
        /// Create XML node with User Information.
        /// </summary>
        /// <param name="sSID"></param>
        /// <returns></returns>
        private XmlNode CreateXMLUserIDNode(string sSID)
        {
            // Wraps the SID string in a SID element inside a UserID element. The SID text is
            // inserted as given, without validation.
            m_log.LogTraceInMessage(this.GetType().ToString(), "CreateXMLUserIDNode", "Started");
            XmlNode userIDNode = null;
            try
            {
                userIDNode = m_xDoc.CreateElement(enNodes.UserID.ToString(), m_sNamespace);
                if (userIDNode != null)
                {
                    XmlNode sIDNode = m_xDoc.CreateElement(enNodes.SID.ToString(), m_sNamespace);
                    if (sIDNode != null)
                    {
                        sIDNode.InnerText = sSID;
                        userIDNode.AppendChild(sIDNode);
                    }
                    else
                    {
                        m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLUserIDNode", "Error creating <SID> node");
                    }
                }
                else
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLUserIDNode", "Error creating <UserID> node");
                }
            }
            catch (Exception ex)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLUserIDNode", "Exception: '{0}'", ex.Message);

                // On exception the partly built node is discarded, and the caller then omits
                // UserID for this user.
                userIDNode = null;

            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "CreateXMLUserIDNode", "Completed");
            return userIDNode;
        }

        /// <summary>
        /// Create XML node with the Multi-Factor Rule of the user.
        /// </summary>
        /// <param name="abyUserTokenPolicy"></param>
        /// <returns></returns>
        private XmlNode CreateXMLMFRNode(byte[] abyUserTokenPolicy)
        {
            // Maps byte 0 of the user's token policy to the MultiFactorRule text: 0 gives Any and
            // 1 gives Two.
            m_log.LogTraceInMessage(this.GetType().ToString(), "CreateXMLMFRNode", "Started");
            XmlNode mfrNode = null;
            try
            {
                mfrNode = m_xDoc.CreateElement(enNodes.MultiFactorRule.ToString(), m_sNamespace);
                if (mfrNode != null)
                {
                    // A null or empty array throws here, which is caught below and returns null,
                    // so no MultiFactorRule element is added.
                    if (abyUserTokenPolicy[0] == 0)
                    {
                        mfrNode.InnerText = enMultiFactorRuleValue.Any.ToString();
                    }
                    else if (abyUserTokenPolicy[0] == 1)
                    {
                        mfrNode.InnerText = enMultiFactorRuleValue.Two.ToString();
                    }
                    else
                    {
                        // For any other value, for example 2, the element is still returned and
                        // appended, but with empty text. Only the log records the unknown value.
                        m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLMFRNode", "Unknown Multi-Factor Rule value: {0}", abyUserTokenPolicy[0]);
                    }
                }
                else
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLMFRNode", "Error creating <MultiFactorRule> node");
                }
            }
            catch (Exception ex)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLMFRNode", "Exception: '{0}'", ex.Message);

                mfrNode = null;

            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "CreateXMLMFRNode", "Completed");
            return mfrNode;
        }

        /// <summary>
        /// Create XML node with Token tpye Policies.
        /// </summary>
        /// <param name="abyUserTokenPolicy"></param>
        /// <returns></returns>
        private XmlNode CreateXMLTokenPolicyNode(byte[] abyUserTokenPolicy)
        {
            // Builds Tokens with three Token children, each holding a Name and an Enabled or
            // Disabled Status, all taken from bits of byte 1. The children always come in the
            // order Password, SmartCard, Fingerprint, which differs from their bit order.
            m_log.LogTraceInMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Started");
            XmlNode tokensNode = null;
            try
            {
                tokensNode = m_xDoc.CreateElement(enNodes.Tokens.ToString(), m_sNamespace);
                if (tokensNode != null)
                {
                    // Password Token
                    XmlNode tokenNode = m_xDoc.CreateElement(enNodes.Token.ToString(), m_sNamespace);
                    if (tokenNode != null)
                    {
                        XmlNode nameNode = m_xDoc.CreateElement(enNodes.Name.ToString(), m_sNamespace);
                        if (nameNode != null)
                        {
                            nameNode.InnerText = TokenNameValue.Password;
                            tokenNode.AppendChild(nameNode);
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Name> node for Password token");
                        }
                        XmlNode statusNode = m_xDoc.CreateElement(enNodes.Status.ToString(), m_sNamespace);
                        if (statusNode != null)
                        {
                            // Password uses bit 0x01. For example, byte 1 = 0x05 gives Password
                            // Enabled, SmartCard Enabled (0x04) and Fingerprint Disabled (0x02).
                            if ((abyUserTokenPolicy[1] & 0x01) > 0)
                            {
                                statusNode.InnerText = enStatusValue.Enabled.ToString();
                            }
                            else
                            {
                                statusNode.InnerText = enStatusValue.Disabled.ToString();
                            }
                            tokenNode.AppendChild(statusNode);
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Status> node for Password token");
                        }
                        nameNode = null;
                        statusNode = null;
                        // The Password token is appended before the next token is built. The local
                        // variables are then reused for the next Token element.
                        tokensNode.AppendChild(tokenNode);
                        // Smart Card Token
                        tokenNode = m_xDoc.CreateElement(enNodes.Token.ToString(), m_sNamespace);
                        nameNode = m_xDoc.CreateElement(enNodes.Name.ToString(), m_sNamespace);
                        if (nameNode != null)
                        {
                            nameNode.InnerText = TokenNameValue.SmartCard;
                            tokenNode.AppendChild(nameNode);
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Name> node for SmartCard token");
                        }
                        statusNode = m_xDoc.CreateElement(enNodes.Status.ToString(), m_sNamespace);
                        if (statusNode != null)
                        {
                            // SmartCard uses bit 0x04, not 0x02.
                            if ((abyUserTokenPolicy[1] & 0x04) > 0)
                            {
                                statusNode.InnerText = enStatusValue.Enabled.ToString();
                            }
                            else
                            {
                                statusNode.InnerText = enStatusValue.Disabled.ToString();
                            }
                            tokenNode.AppendChild(statusNode);
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Status> node for SmartCard token");
                        }
                        nameNode = null;
                        statusNode = null;
                        tokensNode.AppendChild(tokenNode);
                        // Fingerprint Token
                        tokenNode = m_xDoc.CreateElement(enNodes.Token.ToString(), m_sNamespace);
                        nameNode = m_xDoc.CreateElement(enNodes.Name.ToString(), m_sNamespace);
                        if (nameNode != null)
                        {
                            nameNode.InnerText = TokenNameValue.Fingerprint;
                            tokenNode.AppendChild(nameNode);
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Name> node for Fingerprint token");
                        }
                        statusNode = m_xDoc.CreateElement(enNodes.Status.ToString(), m_sNamespace);
                        if (statusNode != null)
                        {
                            // Fingerprint uses bit 0x02.
                            if ((abyUserTokenPolicy[1] & 0x02) > 0)
                            {
                                statusNode.InnerText = enStatusValue.Enabled.ToString();
                            }
                            else
                            {
                                statusNode.InnerText = enStatusValue.Disabled.ToString();
                            }
                            tokenNode.AppendChild(statusNode);
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Status> node for Fingerprint token");
                        }
                        tokensNode.AppendChild(tokenNode);
                    }
                    else
                    {
                        m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Token> node");
                    }
                }
                else
                {
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Error creating <Tokens> node");
                }
            }
            catch (Exception ex)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Exception: '{0}'", ex.Message);

                // An exception, such as an array shorter than two bytes, discards everything built
                // so far, so the user gets no Tokens element at all.
                tokensNode = null;

            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "CreateXMLTokenPolicyNode", "Completed");
            return tokensNode;
        }

        /// <summary>
        /// Reads the spare-key flags and copies them into the status and override nodes of the
        /// document. It must run before the other steps, and GetAllPolicies continues only if this
        /// returns 0.
        /// </summary>
        public int GetSpareKeyPolicy()
        {
            int iStatus = 0xFF;
            m_log.LogTraceInMessage(this.GetType().ToString(), "GetSpareKeyPolicy", "Started");

            if (m_wmi != null)
            {
                m_log.LogFormatInformationMessage(this.GetType().ToString(), "DoInit", "instantiate WMI successful");
                iStatus = GetHPSpareKeyFeatures();
                // A read status of 49 makes the method write defaults, and the method's result
                // then becomes the status of that write.
                if (iStatus == 49)
                {
                    iStatus = SetDefaultHPSpareKey();
                }

                // The nodes are updated even when the read failed with some other status. In that
                // case the fields keep their earlier values (false on a new instance), and the
                // text is written from those values.
                XmlNode spareKeyStatusNode = m_xDoc.SelectSingleNode(DpmBiosHPSpareKeyPolicyStatusXpath, NSMgr);
                if (spareKeyStatusNode != null)
                {
                    if (prop_bHPSpareKeyStatePolicy == true)
                    {
                        spareKeyStatusNode.InnerText = enSarmOverrideValue.Enabled.ToString();
                    }
                    else
                    {
                        spareKeyStatusNode.InnerText = enSarmOverrideValue.Disabled.ToString();
                    }
                }
                XmlNode spareKeyOverrideNode = m_xDoc.SelectSingleNode(DpmBiosHpSpareKeyOverrideXpath, NSMgr);
                if (spareKeyOverrideNode != null)
                {
                    if (prop_bHPSpareKeyOverridePolicy == true)
                    {
                        spareKeyOverrideNode.InnerText = enSarmOverrideValue.Enabled.ToString();
                    }
                    else
                    {
                        spareKeyOverrideNode.InnerText = enSarmOverrideValue.Disabled.ToString();
                    }
                }
            }
            m_log.LogTraceOutMessage(this.GetType().ToString(), "GetSpareKeyPolicy", "Completed " + iStatus.ToString("X"));
            return iStatus;
        }

        /// <summary>
        /// Reads the system policy and uses byte 0 to set the SSO status. If the read returns 38,
        /// defaults are written first and the policy is read again, and the result is the status of
        /// that second read.
        /// </summary>
        public int GetDomainPolicy()
        {
            m_log.LogTraceInMessage(this.GetType().ToString(), "GetDomainPolicy", "Started");
            int iStatus = 0xFF;

            byte[] abySystemPolicy = null;

            // Unlike GetSpareKeyPolicy, this does not check m_wmi for null. That is acceptable
            // because DoInit throws whenever m_wmi would be null.
            iStatus = (int)m_wmi.GetSystemPolicy(out abySystemPolicy);

            m_log.LogFormatInformationMessage(this.GetType().ToString(), "GetDomainPolicy", "m_wmi.GetSystemPolicy returns 0x{0:X}", iStatus);

            if (iStatus == 38)
            {
                m_log.LogInformationMessage(this.GetType().ToString(), "GetDomainPolicy", "Domain Policy not set. Setting to default.");
                iStatus = SetDefaultDomainPolicy();
                if (iStatus == 0)
                {
                    iStatus = (int)m_wmi.GetSystemPolicy(out abySystemPolicy);
                }
            }

            if (iStatus == 0)
            {
                // The return value is ignored, so a template without the SSO status node still
                // lets the method return 0.
                SetXMLSSOStatus(abySystemPolicy);
            }

            // Writes the override node again from the same field GetSpareKeyPolicy used. Since
            // nothing in between changes the field, the text stays the same.
            XmlNode spareKeyOverrideNode = m_xDoc.SelectSingleNode(DpmBiosHpSpareKeyOverrideXpath, NSMgr);
            if (spareKeyOverrideNode != null)
            {
                if (prop_bHPSpareKeyOverridePolicy == true)
                {
                    spareKeyOverrideNode.InnerText = enSarmOverrideValue.Enabled.ToString();
                }
                else
                {
                    spareKeyOverrideNode.InnerText = enSarmOverrideValue.Disabled.ToString();
                }
            }
            m_log.LogTraceOutMessage(this.GetType().ToString(), "GetDomainPolicy", "Completed " + iStatus.ToString("X"));
            return iStatus;
        }

        /// <summary>
        /// Sets the Status of the Domain1 DomainPolicy element from bit 0x01 of byte 1. It assumes
        /// SelectDomainNode finds that element, because the result is used without a null check.
        /// </summary>
        private void SetXMLDomainsStatus(byte[] abyDataOut)
        {
            XmlNode domainStatusNode = SelectDomainNode(CDomainValue.enKnown.Domain1.ToString());
            if ((abyDataOut[1] & 0x01) > 0)
            {
                domainStatusNode.InnerText = enStatusValue.Enabled.ToString();
            }
            else
            {
                domainStatusNode.InnerText = enStatusValue.Disabled.ToString();
            }
        }

        /// <summary>
        /// Returns -1 when the SSO status node is missing, otherwise 0. Only a byte 0 of exactly 1
        /// gives Enabled, so values such as 2 or 0xFF give Disabled.
        /// </summary>
        private int SetXMLSSOStatus(byte[] abyDataOut)
        {
            int status = -1;
            XmlNode ssoStatusNode = SelectSSOStatusNode();
            if (ssoStatusNode != null)
            {
                status = 0;
                if (abyDataOut[0] == 1)
                {
                    ssoStatusNode.InnerText = enStatusValue.Enabled.ToString();
                }
                else
                {
                    ssoStatusNode.InnerText = enStatusValue.Disabled.ToString();
                }
            }
            return status;
        }

        /// <summary>
        /// Looks up the Status element under TokenPolicyCollection/SSO. XPath errors are logged and
        /// returned as null, so callers only need to handle null.
        /// </summary>
        private XmlNode SelectSSOStatusNode()
        {
            XmlNode ssoStatusNode = null;
            try
            {
                ssoStatusNode = m_xDoc.SelectSingleNode("//" + pt(enNodes.TokenPolicyCollection.ToString()) + "/" + pt(enNodes.SSO.ToString()) + "/" + pt(enNodes.Status.ToString()), NSMgr);
            }
            catch (Exception ex)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SelectSSOStatusNode", "Exception from SelectSingleNode(): '{0}'", ex.Message);
            }
            return ssoStatusNode;
        }

        /// <summary>
        /// Returns the first TokenPolicy element whose PolicyType child has text equal to
        /// sPolicyType, or null. The value is placed between double quotes in the XPath predicate.
        /// </summary>
        private XmlNode SelectTokenPolicyType(string sPolicyType)
        {
            XmlNode tokenPolicyNode = null;
            tokenPolicyNode = m_xDoc.SelectSingleNode("//" + pt(enNodes.TokenPolicy.ToString()) + "[" + pt(enNodes.PolicyType.ToString()) + "=\"" + sPolicyType + "\"]", NSMgr);
            return tokenPolicyNode;
        }

        /// <summary>
        /// Finds the first DomainPolicy element whose Name child equals sDomainName and returns its
        /// Status child. Returns null if either element is missing.
        /// </summary>
        private XmlNode SelectDomainNode(string sDomainName)
        {
            XmlNode domainStatusNode = null;
            XmlNode domainNode = null;
            domainNode = m_xDoc.SelectSingleNode("//" + pt(enNodes.DomainPolicy.ToString()) + "[" + pt(enNodes.Name.ToString()) + "=\"" + sDomainName + "\"]", NSMgr);
            if (domainNode != null)
            {
                domainStatusNode = domainNode.SelectSingleNode(pt(enNodes.Status.ToString()), NSMgr);
            }
            return domainStatusNode;
        }

        /// <summary>
        /// Get IXVEVO Spare Key Policy from the bios.
        /// </summary>
        /// <returns></returns>
        public int GetHPSpareKeyFeatures()
        {
            // Decodes byte 0 of the BIOS spare-key data. Bit 0x01 sets the override flag and bit
            // 0x02 sets the enabled flag. For example, 0x02 gives override false and enabled true.
            byte[] byDataOut = null;
            int iStatus = (int)m_wmi.GetHPSpareKeyFeatures(out byDataOut);
            // On a non-zero status the flags keep their previous values. The status, including 49,
            // is returned so that GetSpareKeyPolicy can decide whether to write defaults.
            if (iStatus == 0)
            {
                if ((byDataOut[0] & 0x01) > 0)
                {
                    m_bSpareKeyOverride = true;
                }
                else
                {
                    m_bSpareKeyOverride = false;
                }
                if ((byDataOut[0] & 0x02) > 0)
                {
                    m_bSpareKeyEnabled = true;
                }
                else
                {
                    m_bSpareKeyEnabled = false;
                }
            }
            return iStatus;
        }
    }
}
