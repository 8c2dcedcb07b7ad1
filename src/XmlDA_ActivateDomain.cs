/*
 * Reads a BIOS-domain activation request from XML and applies it to the system firmware through a
 * WMI wrapper. The XmlDocument constructor sets up logging and the WMI link, reads the domain
 * name, command, one-step logon policy and spare-key override, and rejects any domain other than
 * "bios" before user data is extracted. ActivateDomain is then called with an output document. On
 * "activate" it deletes firmware users not named in the request, writes a two-byte system policy,
 * applies the spare-key policy, adds each requested user and records the added users in the
 * output. On "deactivate" it clears the policy and removes UserPolicy from the output. Results
 * come back as an int code plus an error string passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using PTHostServices.PTCommon.NET.BIOS;
using HpProtectTools.PTCommon;
using BIOSDomain.Properties;
using HpProtectTools.PTCommon.Xml;
using HpProtectTools.PTLog;
using HpProtectTools.PTPolicy;
using PTHostServices.PTCommon.NET;

namespace BIOSDomain
{
    /// <summary>
    /// The request values are kept as strings. Only the XmlDocument constructor runs
    /// ExtractDomainData; after the parameterless constructor these fields stay null.
    /// </summary>
    public class CXmlDA_ActivateDomain : CDA_ActivateDomain
    {
        /// <summary>
        /// Bit layout of system policy byte [1]: bit 0 is BIOS, bit 1 is FVE and bit 2 is OS. The
        /// bits are ORed together, so BIOS plus an activated OS domain gives 0x01 | 0x04 = 0x05.
        /// </summary>
        protected const byte BIOS_DOM_ACTIVATED_BIT = 0x01;
        protected const byte OS_DOM_ACTIVATED_BIT = 0x04;
        protected const byte FVE_DOM_ACTIVATED_BIT = 0x02;
        // Properties
        private string m_sDomainName;
        /// <summary>
        /// Holds the InnerText of the domain name node, or an empty string when the node is
        /// missing. It is null until ExtractDomainData has run.
        /// </summary>
        public string prop_sDomainName
        {
            get { return m_sDomainName; }
        }

        private string m_sActivationCommand;
        public string prop_sActivationCommand
        {
            get { return m_sActivationCommand; }
        }

        /// <summary>
        /// Stored lower-cased by ExtractDomainData, so "Enable" and "ENABLE" both reach
        /// ActivateDomain as "enable".
        /// </summary>
        private string m_sOneStepLogonPolicyCommand;
        public string prop_sOneStepLogonPolicyCommand
        {
            get { return m_sOneStepLogonPolicyCommand; }
        }

        /// <summary>
        /// Stored exactly as read, with no case change, and empty when the override node is absent.
        /// </summary>
        private string m_sSARMOverrideCommand;
        public string prop_sSARMOverrideCommand
        {
            get { return m_sSARMOverrideCommand; }
        }

        
        // Constructors/Destructors
        public CXmlDA_ActivateDomain()
        {
            // Only logging and the WMI link are set up here; no request data is read.
            DoLocalInit();
        }

        public CXmlDA_ActivateDomain(XmlDocument xmlActivateDomain)
            : base(xmlActivateDomain)
        {
            // Must run first, because ExtractDomainData and the later steps log through m_log and
            // ActivateDomain needs m_wmi.
            DoLocalInit();
            //Extract activate command and domain
            ExtractDomainData();

            // A missing name node yields an empty string rather than null, so this comparison
            // cannot fail on null and throws the domain mismatch instead. The check is
            // case-insensitive, so "BIOS" passes.
            if (prop_sDomainName.ToLowerInvariant() != "bios")
            {
                //Should never happen but just in case.  Shouldn't think we would throw a CheckException in this case but leaving it in for extra robustness
                throw new ChpqException("BIOS Domain received DA_ActivateDomain.xml intended for " + prop_sDomainName + " domain.");
            }
            //Do PT User Extraction
            ExtractSpareKeyData();
            // Runs only after the domain check, so user data is parsed only for requests addressed
            // to the bios domain.
            ExtractUserData(true);
        }

        // Protected/Private methods
        private void DoLocalInit()
        {
            // Any exception in this block is caught below and replaced by one "Unable to
            // communicate with System BIOS" exception. This includes a logging failure and the
            // "wmi is null" throw, so callers see only that message.
            try
            {
                // Configure logging and policy access
                m_log = CPTLog.GetLog();
                
                if (m_log == null)
                {
                    throw new ChpqException("Unable to instantiate logging");
                }

                m_log.LogTraceInMessage(GetType().ToString(),"DoLocalInit","Started");
                m_wmi = new CBiosWmi(false);
                if (m_wmi != null)
                {
                    byte[] arbyVersion=null;
                    // The version query is used only for logging. A non-success result is not
                    // treated as an error and construction continues.
                    uint dwVersionResult = m_wmi.GetBIOSSecurityVersion(out arbyVersion);
                    if (dwVersionResult == CBiosWmi.ERROR_SUCCESS)
                    {
                        // Byte 0 and byte 2 of the returned array are logged as {0}.{1}. An array
                        // shorter than three bytes would throw here, and the catch below would
                        // turn that into the BIOS communication exception.
                        m_log.LogFormatInformationMessage(GetType().ToString(), "DoLocalInit", "GetBIOSSecurityVersion returns {0}.{1}", arbyVersion[0], arbyVersion[2]);
                    }
                }
                else
                {
                    m_log.LogCriticalMessage(GetType().ToString(),"DoLocalInit","m_wmi is null");
                    throw new ChpqException("wmi is null");
                }
            }
            catch (Exception)
            {
                // m_log can still be null here when CPTLog.GetLog failed, so the message is logged
                // only if a log exists.
                if (m_log != null)
                    m_log.LogCriticalMessage(GetType().ToString(), "DoLocalInit", "Unable to communicate with System BIOS");
                throw new ChpqException("Unable to communicate with System BIOS");
            }

            // Reached only on success, because the catch always throws.
            m_log.LogTraceOutMessage(GetType().ToString(), "DoLocalInit", "Completed");
        }

        /// <summary>
        /// Helper function called from the constructor using the m_domain information for the
        /// activation XML for the bios domain.  Reads data to set activation command and domain
        /// </summary>
        public void ExtractDomainData()
        {
            // The four nodes are read independently. A missing node yields an empty string rather
            // than an error, so only exceptions from SelectSingleNode itself reach the catch, such
            // as a malformed XPath or namespace prefix. The catch rethrows with the original
            // message only.
            try
            {
                m_log.LogTraceInMessage(GetType().ToString(), "ExtractDomainData",
                                        "Started");
                
                // Reads from m_xDoc with NSMgr, both taken from the base request document.
                XmlNode domainNameNode = m_xDoc.SelectSingleNode(DomainNameDPXpath, NSMgr);
                if (domainNameNode != null)
                {
                    m_sDomainName = domainNameNode.InnerText;
                }
                else
                {
                    m_sDomainName = string.Empty;
                }
                XmlNode activationCommandNode = m_xDoc.SelectSingleNode(ActivationCommandXpath,NSMgr);
                if (activationCommandNode != null)
                {
                    m_sActivationCommand = activationCommandNode.InnerText;
                }
                else
                {
                    m_sActivationCommand = string.Empty;
                }

                XmlNode oneStepLogonPolicyNode = m_xDoc.SelectSingleNode(OneStepLogonPolicyXpath, NSMgr);
                if (oneStepLogonPolicyNode != null)
                {
                    m_log.LogFormatInformationMessage(GetType().ToString(), "ExtractDomainData",
                                                      "OneStepLogon '{0}' processed.",
                                                      oneStepLogonPolicyNode.InnerText);
                    // The raw text is logged and the lower-cased text is stored, so ActivateDomain
                    // can compare against "enable" and "disable" directly.
                    m_sOneStepLogonPolicyCommand = oneStepLogonPolicyNode.InnerText.ToLowerInvariant();
                }
                else
                {
                    m_log.LogFormatInformationMessage(GetType().ToString(), "ExtractDomainData",
                                                      "No value passed for OneStepLogonPolicy command.  Setting to empty string.");
                    // An empty value here later takes the invalid-command branch of
                    // ActivateDomain's activate case.
                    m_sOneStepLogonPolicyCommand = string.Empty;
                }
                XmlNode sarmOverridePolicyNode = m_xDoc.SelectSingleNode(DpmBiosHpSpareKeyOverrideXpath, NSMgr);
                if (sarmOverridePolicyNode != null)
                {
                    // Kept exactly as read and only exposed through prop_sSARMOverrideCommand.
                    m_sSARMOverrideCommand = sarmOverridePolicyNode.InnerText;
                }
                else
                {
                    m_sSARMOverrideCommand = string.Empty;
                }
            }
            catch (Exception e)
            {
                m_log.LogCriticalMessage(GetType().ToString(), "ExtractDomainData",
                                         "Unable to extract domain data from input XML");
                throw new ChpqException(e.Message);
            }

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "ExtractDomainData",
                                           "Completed");
        }

        #region CDA_ActivateDomain Implementations

        /// <summary>
        /// Returns CBiosWmi.ERROR_SUCCESS or an error code. pbstrError carries a message for the
        /// failing step, and xmlOutput is edited in place, gaining an ActivationState value and
        /// added users or losing its UserPolicy node. Nothing is written to firmware when
        /// validation fails.
        /// </summary>
        public int ActivateDomain(ref XmlDocument xmlOutput, ref string pbstrError)
        {
            m_log.LogTraceInMessage(GetType().ToString(), "ActivateDomain", "Started");

            int iResult = 0;
            int iAddResult = 0;

            // Validate sets ValidationSuccessful and ValidationError, which are read right after
            // it.
            Validate();
            if (ValidationSuccessful)
            {
                // The saved file is named from the log path and the root element name, so each
                // document type gets its own file.
                if (prop_bSaveXML)
                {
                    //Save XML
                    m_xDoc.Save(m_sLogPath + "\\BIOSDomain" + m_xDoc.DocumentElement.Name + ".xml");
                }

                // The command is read again from the document instead of from
                // m_sActivationCommand. This relies on validation guaranteeing the node exists,
                // because InnerText is read without a null check.
                XmlNode activationCommandNode = m_xDoc.SelectSingleNode(ActivationCommandXpath, NSMgr);
                string sActivationCommand = activationCommandNode.InnerText;

                // Lower-casing makes "Activate" and "ACTIVATE" take the same case.
                switch (sActivationCommand.ToLowerInvariant())
                {
                    // Stale firmware users are removed before the new policy is written.
                    // DeleteObsoleteBIOSUsers logs its own failures, and its return code is not
                    // checked here, so activation proceeds either way.
                    case "activate":
                        // Delete PT users that are not in the activation list
                        DeleteObsoleteBIOSUsers();
                        // Byte [0] carries the one-step logon flag, 1 for enable and 0 for
                        // disable. Byte [1] carries the domain activation bits defined at the top
                        // of the class.
                        byte[] abyPolicyData = new byte[2];
                        if (prop_sOneStepLogonPolicyCommand.ToLowerInvariant()=="enable")
                        {
                            abyPolicyData[0] = 1;
                        }
                        else if (prop_sOneStepLogonPolicyCommand.ToLowerInvariant() ==
                                 "disable")
                        {
                            abyPolicyData[0] = 0;
                        }
                        else
                        {
                            //Shouldn't happen...
                            abyPolicyData[0] = 99;
                            // The value 99 lies outside 0 and 1, so the range check below sends
                            // this case to the PT_INVALID_COMMAND branch and SetSystemPolicy is
                            // not called.
                            m_log.LogFormatErrorMessage(GetType().ToString(), "ActivateDomain",
                                                        "Invalid OneStepLogonPolicy command value: '{0}'.  Will not call SetSystemPolicy.",
                                                        prop_sOneStepLogonPolicyCommand);
                        }
                        //Domain initiated so always bIsUIActivated=true
                        if (abyPolicyData[0] == 0x00 ||
                            abyPolicyData[0] == 0x01)
                        {
                            // Every policy written here starts with only the BIOS bit set; OS and
                            // FVE bits can only be added on top of it.
                            abyPolicyData[1] = BIOS_DOM_ACTIVATED_BIT; //bIsUIActivated=true;    
                            // Only firmware reporting UUK capability gets OS and FVE bits merged
                            // from the request's DomainInformation. Otherwise byte [1] is written
                            // as 0x01.
                            if (m_wmi.prop_bUUKCapability)
                            {
                                SetOtherDomainPolicy(ref abyPolicyData[1]);
                            }
                            if (prop_bSaveXML)
                            {
                                DearAby(abyPolicyData, "XmlDA_ActivateDomain_abySystemPolicy.txt");
                            }
                            // The uint result is cast to int so it can share iResult with the
                            // enHS_RETURN_CODES values.
                            iResult = (int) m_wmi.SetSystemPolicy(abyPolicyData);

                            if (iResult != CBiosWmi.ERROR_SUCCESS)
                            {
                                // This message is replaced further down by the "setting domain
                                // policy" message, because a non-success iResult takes the else
                                // branch at the end of this block.
                                pbstrError = "Error 0x" + iResult.ToString("X")
                                             + " setting system policy.";
                                m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                            }
                        }
                        else
                        {
                            // The result is then non-success, so control falls to the final else
                            // below, which replaces this pbstrError with "Error 0x… setting domain
                            // policy."
                            iResult = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
                            pbstrError = "Invalid OneStepLogonPolicy command value: '" +
                                         prop_sOneStepLogonPolicyCommand + "'";
                            m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                        }
                        if (iResult == CBiosWmi.ERROR_SUCCESS)
                        {
                            // ActivationState is set to Activated as soon as the policy write
                            // succeeds, before the spare-key and user steps. A later failure still
                            // leaves the output marked Activated while iResult reports the error.
                            XmlNode activationStateNode = xmlOutput.SelectSingleNode("//" + pt(enNodes.ActivationState.ToString()),
                                                                                     NSMgr);
                            if (activationStateNode != null)
                            {
                                activationStateNode.InnerText = enActivationStateValue.Activated.ToString();
                            }
                            else
                            {
                                m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain",
                                                      "Could not find //ActivationState node.");
                            }

                            // The spare-key policy is applied only after the system policy
                            // succeeded, and users are added only if this step also succeeds.
                            iResult = (int) SetSpareKeyPolicy();

                            if (iResult == CBiosWmi.ERROR_SUCCESS)
                            {
                                //Now add the users
                                if (m_lstPTUserData.Count > 0)
                                {
                                    // Each user is attempted in list order. Only users whose add
                                    // returns success are appended to the output UserPolicy.
                                    foreach (PTUserData ptUser in m_lstPTUserData)
                                    {
                                        iAddResult = (int) SetPTUser(enManageUserActions.Add, ptUser);
                                        if (iAddResult == CBiosWmi.ERROR_SUCCESS)
                                        {
                                            m_log.LogFormatInformationMessage(GetType().ToString(), "ActivateDomain",
                                                                              "PT User '{0}' added to BIOS Domain.",
                                                                              ptUser.prop_sDisplayUserName);
                                            AddUserToOutputXML(ptUser.prop_sSID, ref xmlOutput);
                                        }
                                        else if (iAddResult == (int)PTBiosUserReasonCodes.PT_BIOS_USER_EXISTS) // fail silently
                                        {
                                            string sMsg = string.Format(CultureInfo.CurrentCulture,
                                                                        "PT User '{0}' already exists in BIOS Domain",
                                                                        ptUser.prop_sDisplayUserName);
                                            m_log.LogFormatInformationMessage(GetType().ToString(), "ActivateDomain",
                                                                              sMsg);
                                            // iResult keeps the first non-success code. If user A
                                            // already exists, iResult becomes
                                            // PT_USER_ALREADY_EXIST, and a later failure for user
                                            // B does not replace it. pbstrError likewise keeps the
                                            // first message.
                                            iResult = (iResult == CBiosWmi.ERROR_SUCCESS) ? (int)enHS_RETURN_CODES.PT_USER_ALREADY_EXIST : iResult;
                                            pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sMsg : pbstrError;
                                        }
                                        else if (iAddResult == (int)PTBiosUserReasonCodes.PT_BIOS_USE_STRUCT_FULL) // fail silently
                                        {
                                            string sMsg = string.Format(CultureInfo.CurrentCulture,
                                                                        "PT User '{0}' not added. Max users already exist in BIOS Domain",
                                                                        ptUser.prop_sDisplayUserName);
                                            m_log.LogFormatInformationMessage(GetType().ToString(), "ActivateDomain",
                                                                              sMsg);
                                            // The first recorded code becomes
                                            // PT_BIOS_USE_STRUCT_FULL, unless an earlier user
                                            // already set a different code.
                                            iResult = (iResult == CBiosWmi.ERROR_SUCCESS) ? iAddResult : iResult;
                                            pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sMsg : pbstrError;
                                            // A full user table ends the loop, so the remaining
                                            // users in the list are not attempted.
                                            break;
                                        }
                                        else
                                        {
                                            string sMsg = string.Format(CultureInfo.CurrentCulture,
                                                                        "Failed to Add User '{0}' to BIOS Domain: plAddUserResult: 0x{1:X}",
                                                                        ptUser.prop_sDisplayUserName, iAddResult);
                                            m_log.LogFormatErrorMessage(GetType().ToString(), "ActivateDomain",
                                                                        sMsg);
                                            // Other failures are recorded the same way, but the
                                            // loop continues with the next user.
                                            iResult = (iResult == CBiosWmi.ERROR_SUCCESS) ? iAddResult : iResult;
                                            pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sMsg : pbstrError;
                                        }
                                    }
                                }
                                else
                                {
                                    // With an empty list the policy is still written, no users are
                                    // added, and iResult stays success.
                                    m_log.LogFormatInformationMessage(GetType().ToString(), "ActivateDomain",
                                                                      "No user information provided. Will not add user to BIOS Domain at this time.");
                                }
                            }
                            else
                            {
                                pbstrError = "Error 0x" + iResult.ToString("X")
                                             + " setting SpareKey policy.";
                                m_log.LogFormatErrorMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                            }
                        }
                        else
                        {
                            pbstrError = "Error 0x" + iResult.ToString("X")
                                         + " setting domain policy.";
                            m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                        }
                        //if iResult is ERROR_INSUFFICIENT... in the above context, come back as ok
                        if (iResult == (int)PTBiosUserReasonCodes.PT_BIOS_USE_STRUCT_FULL)
                        {
                            iResult = CBiosWmi.ERROR_SUCCESS;
                            pbstrError = null;
                        }
                        break;
                    case "deactivate":
                        // Both bytes are zero, which clears one-step logon and every domain bit,
                        // including any OS and FVE bits set earlier.
                        byte[] abyNoPolicyData = new byte[2];
                        abyNoPolicyData[0] = 0x00;
                        abyNoPolicyData[1] = 0x00;
                        iResult = (int) m_wmi.SetSystemPolicy(abyNoPolicyData);
                        if (iResult == CBiosWmi.ERROR_SUCCESS)
                        {
                            XmlNode activationStateNodeDeactivate = xmlOutput.SelectSingleNode(
                                "//" + pt(enNodes.ActivationState.ToString()), NSMgr);
                            if (activationStateNodeDeactivate != null)
                            {
                                activationStateNodeDeactivate.InnerText = enActivationStateValue.Deactivated.ToString();
                            }
                            else
                            {
                                // pbstrError is set, but iResult stays success because the
                                // firmware policy was already cleared.
                                pbstrError = "Deactivate: Could not find //ActivationState node.";
                                m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                            }

                            XmlNode userPolicyNode = xmlOutput.SelectSingleNode("//" + pt(enNodes.UserPolicy.ToString()), NSMgr);
                            XmlNode systemPolicyNode = xmlOutput.SelectSingleNode("//" + pt(enNodes.SystemPolicy.ToString()), NSMgr);
                            if ((userPolicyNode != null) && (systemPolicyNode != null))
                            {
                                // XmlNode.RemoveChild throws ArgumentException unless
                                // userPolicyNode is a direct child of systemPolicyNode. The first
                                // UserPolicy found anywhere in the document must therefore sit
                                // directly under SystemPolicy.
                                systemPolicyNode.RemoveChild(userPolicyNode);
                            }
                            else
                            {
                                // This overwrites any ActivationState message, and the call
                                // reports PT_INVALID_XML even though the firmware policy was
                                // already cleared.
                                iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                                pbstrError = "Deactivate: Could not remove UserPolicy node from output XML. SystemPolicy or UserPolicy node not found";
                                m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                            }
                        }
                        else
                        {
                            pbstrError = "Error 0x" + iResult.ToString("X")
                                         + " attempting to deactivate BIOS domain.";
                            m_log.LogFormatInformationMessage(GetType().ToString(), "ActivateDomain", pbstrError);
                        }
                        break;
   
                    default:
                        // An unknown command leaves pbstrError untouched; only the return code
                        // signals it.
                        iResult = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
                        m_log.LogErrorMessage(GetType().ToString(), "ActivateDomain",
                                              "Invalid Command: " + sActivationCommand);
                        break;
                }
            }
            else
            {
                // The validation error text is returned to the caller as the error string.
                iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                pbstrError = ValidationError;
                m_log.LogFormatErrorMessage(GetType().ToString(), "ActivateDomain",
                                            "XML file is invalid: {0} ", pbstrError);
                if (prop_bSaveXML)
                {
                    //Save XML for Invalid Round Trip
                    m_xDoc.Save(m_sLogPath + "\\BIOSDomain_DA_ActivateDomain_Invalid.xml");
                }
            }

            m_log.LogTraceOutMessage(GetType().ToString(), "ActivateDomain",
                                     "Completed with " + iResult.ToString("X"));

            return iResult;
        }

        /// <summary>
        /// Sets OS, FVE and potentially later other domain policy bits in the byte[] SystemPolicy for the BIOS
        /// </summary>
        /// <param name="bySystemPolicySubOne">byte system policy aby[1]</param>
        private void SetOtherDomainPolicy(ref byte bySystemPolicySubOne)
        {
            // Bits are ORed into the caller's byte and never cleared. With byte [1] at 0x01, an
            // activated OS entry and an activated FVE entry give 0x01 | 0x04 | 0x02 = 0x07.
            m_log.LogTraceInMessage(GetType().ToString(), "SetOtherDomainPolicy", "Started");
            XmlNodeList listDomainNameNodes = m_xDoc.SelectNodes(DomainInformationDomainXpath, NSMgr);
            if (listDomainNameNodes == null)
            {
                m_log.LogWarningMessage(GetType().ToString(), "SetOtherDomainPolicy",
                                        "Null DomainInformation/Domain node list returned.");

            }
            else
            {
                // These variables are declared once outside the loop. An entry missing its Name or
                // ActivationState node keeps the text read for the previous entry.
                XmlNode domNameNode = null;
                XmlNode domActStateNode = null;
                string sDomainName=string.Empty;
                string sDomainActState=string.Empty;
                //since we found the DomainInformation/Domain node-list we will iterate through all of the domains
                foreach (XmlNode domainInformation in listDomainNameNodes)
                {
                    //get the domain name node and move it's inner text to SDomainName
                    domNameNode = domainInformation.SelectSingleNode(DomainNameFromDomainXpath, NSMgr);
                    if (domNameNode == null)
                    {
                        m_log.LogWarningMessage(GetType().ToString(), "SetOtherDomainPolicy",
                                                "Null DomainInformation/Domain/Name node returned.");
                    }
                    else
                    {
                        sDomainName = domNameNode.InnerText;
                    }
                    //get the domain Activation State node and add it's inner txt to sDOmainActState
                    domActStateNode = domainInformation.SelectSingleNode(DomainActivationStateFromDomainXpath, NSMgr);
                    if (domActStateNode == null)
                    {
                        m_log.LogWarningMessage(GetType().ToString(), "SetOtherDomainPolicy",
                                                "Null DomainInformation/Domain/ActivationState node returned.");
                    }
                    else
                    {
                        sDomainActState = domActStateNode.InnerText;
                    }

                    //Just sanity check the name node and act state node ignoring if either null (already written to log above if appropriate)
                    if (string.IsNullOrEmpty(sDomainName))
                    {
                        m_log.LogWarningMessage(GetType().ToString(), "SetOtherDomainPolicy",
                                                "Null or empty DomainInformation/Domain/Name InnerText returned.");
                        // An entry with no name is skipped entirely, even if it has an activation
                        // state.
                        continue; //no domain name literally IS a show stopper
                    }
                    if (string.IsNullOrEmpty(sDomainActState))
                    {
                        m_log.LogWarningMessage(GetType().ToString(), "SetOtherDomainPolicy", "Null or empty DomainInformation/Domain/ActivationState InnerText returned.");
                    }
                    else
                    {
                        //we passed validation of both the domain name and the act state node and now we loop through as many 
                        //different domains as are available
                        m_log.LogInformationMessage(GetType().ToString(), "SetOtherDomainPolicy", "DomainInformation for Domain name, " + sDomainName + ", is ActivationState, " + sDomainActState + ".");
                        bool bIsActivated = false;
                        // The state is compared case-insensitively with the enum name "Activated".
                        // Any other text counts as not activated and leaves the bit as it was.
                        if (enActivationStateValue.Activated.ToString().ToLowerInvariant() == sDomainActState.ToLowerInvariant())
                        {
                            bIsActivated = true;
                        }
                        else
                        {
                            bIsActivated = false;
                        }
                        // Domain names are matched case-insensitively against the enum names OS,
                        // FVE and BIOS.
                        if (CDomainValue.enKnown.OS.ToString().ToLowerInvariant() == sDomainName.ToLowerInvariant())
                        {
                            //OS Domain
                            if (bIsActivated)
                            {
                                m_log.LogInformationMessage(GetType().ToString(), "SetOtherDomainPolicy", "Setting OS domain bit to activated in the BIOS");
                                bySystemPolicySubOne |= OS_DOM_ACTIVATED_BIT;
                            } //since activationstate defaults to 0 we don't need an else block here right now
                        }
                        else if (CDomainValue.enKnown.FVE.ToString().ToLowerInvariant() == sDomainName.ToLowerInvariant())
                        {
                            if (bIsActivated)
                            {
                                m_log.LogInformationMessage(GetType().ToString(), "SetOtherDomainPolicy", "Setting FVE domain bit to activated in the BIOS");
                                bySystemPolicySubOne |= FVE_DOM_ACTIVATED_BIT;
                            } //since activationstate defaults to 0 we don't need an else block here right now
                        }
                        else if (CDomainValue.enKnown.BIOS.ToString().ToLowerInvariant() == sDomainName.ToLowerInvariant())
                        {
                            // Redundant BIOS domain information is ignored
                            m_log.LogInformationMessage(GetType().ToString(), "SetOtherDomainPolicy", "Redundnat BIOS DomainInformation provided in DA_ActivateDomain document. Ignoring since the whole point of sending DA_ActivateDomain to the BIOS Domain is to appropriately activate or deactivate the BIOS domain itself.");
                        }
                        else
                        {
                            // Unknown domain names are only logged and set no bit.
                            m_log.LogWarningMessage(GetType().ToString(), "SetOtherDomainPolicy", "Unknown DomainInformation name passed: " + sDomainName);
                        }
                    }
                }
            }

            m_log.LogTraceOutMessage(GetType().ToString(), "SetOtherDomainPolicy", "Completed");
        }

/// <summary>
/// Deletes all PT Users stored in the BIOS for the BIOS Domain that are not in the activation list
/// </summary>
/// <returns>0 on success, otherwise an error code</returns>
	    public uint DeleteObsoleteBIOSUsers()
        {
            // PT_UNKNOWN is returned unchanged when GetPTUsersList reports failure, because
            // neither success branch runs.
            uint dwResult = (uint)enHS_RETURN_CODES.PT_UNKNOWN;

            m_log.LogTraceInMessage(GetType().ToString(), "DeleteObsoleteBIOSUsers", "Started DeleteAllBIOSUsers");
            try
            {
                Dictionary<string, CPTBiosUser> userList;
                if (m_wmi.GetPTUsersList(out userList))
                {
                    //we received valid user data and are able to move on to deleting existing user data
                    if (userList.Count > 0)
                    {
                        //we have existing data that we may need to delete
                        uint dwFirstError = CBiosWmi.ERROR_SUCCESS;
                        // Firmware users are checked against the request by SID and NT domain.
                        // Matching users are kept, and every other user is deleted.
                        foreach (var ptUser in userList)
                        {
                            //Check if SID and domain are in user list sent down, we only delete if it is not in the redo authorization list
                            if (UserIsInActivationList(ptUser.Value))
                            {
                                continue;
                            }
                        
                            //Need to delete
                            string sPtUserNameString = new string(CPTConvert.SecureStringToUnicodeCharArray(ptUser.Value.Name));
                            byte byAction = enManageUserActionsToByte(enManageUserActions.Delete);

							// The delete passes only the action byte, the SID, the name and the NT
							// domain; every other argument is null or false.
							dwResult = SetPTUserUUK(byAction, null, ptUser.Value.Sid,
							sPtUserNameString, ptUser.Value.NTDomain, null, null, null,
							null, null, false);

                            if (dwResult == CBiosWmi.ERROR_SUCCESS)
                            {
                                m_log.LogInformationMessage(GetType().ToString(), "DeleteObsoleteBIOSUsers",
                                                            "Deleted user: " + sPtUserNameString);
                            }
                            else
                            {
                                m_log.LogFormatErrorMessage(GetType().ToString(), "DeleteObsoleteBIOSUsers",
                                "Failed to delete user: {0}.  RetCode: 0x{1:X}", sPtUserNameString, dwResult);
                                // The first failure code is kept, and the loop goes on deleting
                                // the remaining users.
                                dwFirstError = (dwFirstError == CBiosWmi.ERROR_SUCCESS) ? dwResult : dwFirstError;
                            }
                        }
                        // The method returns success only if every deletion succeeded; otherwise
                        // it returns the first failure code.
                        dwResult = dwFirstError;
                    }
                    else
                    {
                        //if we hit this block there were no existing user objects...excellent -- ignore
                        dwResult = CBiosWmi.ERROR_SUCCESS;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.LogErrorMessage(GetType().ToString(), "DeleteObsoleteBIOSUsers", "Exception occurred: " + e.Message);
                // Any exception, including one thrown by GetPTUsersList or a delete call, is
                // returned as PT_EXCEPTION instead of being propagated.
                dwResult = (uint)enHS_RETURN_CODES.PT_EXCEPTION;
            }

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "DeleteObsoleteBIOSUsers",
                                           "Completed with 0x{0:X}", dwResult);
            return dwResult;
        }
        #endregion
        #region CDA_GetAllInfo Implementations
       
       /// <summary>
        /// Helper function to determine of the user extracted from the WMI class exists in the 
        /// m_PTUserData list extracted from the XML.
        /// </summary>
        /// <param name="ptBiosUser">PT User instance.</param>
        /// <returns>True if user from WMI is in input XML's UserPolicy</returns>
		private bool UserIsInActivationList(CPTBiosUser ptBiosUser)
        {
            // The list is scanned linearly, and both SID and NT domain must match, ignoring case.
            // The same SID under a different NT domain does not match, so that firmware user gets
            // deleted.
            bool bRetVal = false;
            foreach (PTUserData ptUser in m_lstPTUserData)
            {
                if ((String.Compare(ptUser.m_sSID, ptBiosUser.Sid, StringComparison.InvariantCultureIgnoreCase) == 0) &&
                    (String.Compare(ptUser.m_sNTDomain, ptBiosUser.NTDomain, StringComparison.InvariantCultureIgnoreCase) == 0)
                	)
                {
                    bRetVal = true;
                    break;
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Appends
        /// &lt;User&gt;&lt;UserID&gt;&lt;SID&gt;sSID&lt;/SID&gt;&lt;/UserID&gt;&lt;/User&gt; in
        /// m_sNamespace under the first UserPolicy node found. Failures are only logged, so
        /// ActivateDomain still treats the user add as successful.
        /// </summary>
        private void AddUserToOutputXML(string sSID, ref XmlDocument xmlOutput)
        {
            try
            {
                XmlNode userPolicyNode = xmlOutput.SelectSingleNode("//" + pt(enNodes.UserPolicy.ToString()), NSMgr);
                if (userPolicyNode != null)
                {
                    XmlNode userNode = xmlOutput.CreateElement(enNodes.User.ToString(), m_sNamespace);
                    if (userNode != null)
                    {
                        XmlNode userIDNode = xmlOutput.CreateElement(enNodes.UserID.ToString(), m_sNamespace);
                        if (userIDNode != null)
                        {
                            XmlNode SIDNode = xmlOutput.CreateElement(enNodes.SID.ToString(), m_sNamespace);
                            if (SIDNode != null)
                            {
                                SIDNode.InnerText = sSID;
                                userIDNode.AppendChild(SIDNode);
                                userNode.AppendChild(userIDNode);
                                // The subtree is attached only after it is complete, so the output
                                // never holds a partial User element.
                                userPolicyNode.AppendChild(userNode);
                            }
                            else
                            {
                                m_log.LogErrorMessage(GetType().ToString(), "AddUserToOutputXML",
                                                      "Could not create SID node for output XML.");
                            }
                        }
                        else
                        {
                            m_log.LogErrorMessage(GetType().ToString(), "AddUserToOutputXML",
                                                  "Could not create UserID node for output XML.");
                        }
                    }
                    else
                    {
                        m_log.LogErrorMessage(GetType().ToString(), "AddUserToOutputXML",
                                              "Could not create User node for output XML.");
                    }
                }
                else
                {
                    m_log.LogErrorMessage(GetType().ToString(), "AddUserToOutputXML",
                                          "Could not find //UserPolicy node in output XML.");
                }
            }
            catch (Exception e)
            {
                m_log.LogFormatErrorMessage(GetType().ToString(), "AddUserToOutputXML",
                                            "Exception occurred: '{0}'", e.Message);
            }
        }
        #endregion

    }
}
