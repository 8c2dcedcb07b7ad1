/*
 * Builds the BIOS domain's handler for a user-input XML document and pushes each user's token data
 * to the BIOS through the inherited SetPTUser call. The XML constructor first runs DoInit, which
 * binds the log, the client policy and a BIOS WMI object. It then lowercases the DomainPolicy
 * names into a list and rejects the document unless "bios" is among them. Only then does it read
 * the user data. SetUserInput runs validation and then one token update per user, keeping the
 * first failure code and message while it still tries every remaining user.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using HpProtectTools.PTCommon;
using HpProtectTools.PTPolicy;
using HpProtectTools.PTLog;
using HpProtectTools.PTCommon.Xml;

namespace BIOSDomain
{
    public class CXmlTCM_SetUserInput : CTCM_SetUserInput
    {
        #region Member Variables
                
        /// <summary>
        /// Holds the lowercased domain names read from the input XML. It stays null after the
        /// parameterless constructor until ExtractDomainData is called.
        /// </summary>
        private List<String> m_lstDomainNames;

        #endregion


        #region Constructors

        /// <summary>
        /// Only binds logging, policy and WMI. Domain and user data are not extracted here.
        /// </summary>
        public CXmlTCM_SetUserInput()
        {
            DoInit();
        }

        /// <summary>
        /// Initializes the XML from the passed in document.  Performs very basic validation of the source document to check
        /// that a few key nodes are present; if any are missing, an exception will be thrown
        /// </summary>
        /// <param name="xmlUser">XML Document to use in initializing the internal representation</param>
        public CXmlTCM_SetUserInput(XmlDocument xmlUser) : base(xmlUser)
        {
            DoInit();
            ExtractDomainData();
            // The check needs no case handling of its own because ExtractDomainData lowercases
            // every name, so "BIOS" or "Bios" in the XML both match.
            if (!m_lstDomainNames.Contains("bios"))
            {
                throw new ChpqException("BIOS Domain received TCM_SetUserInput.xml without 'BIOS' in the DomainPolicy.");
            }
            ExtractUserData(false);
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Helper function to initialize instance variables
        /// </summary>
        private void DoInit()
        {
            // Every exception raised inside this block, including the null checks' own
            // ChpqExceptions, is replaced by the catch with the single "Unable to communicate with
            // System BIOS" error.
            try
            {
                m_log = CPTLog.GetLog();
                if (m_log == null) { throw new ChpqException("Unable to instantiate logging"); }

                m_log.LogTraceInMessage(GetType().ToString(), "DoInit", "Started");
                m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.eClientPolicy);
                if (m_cPTPolicy == null) { throw new ChpqException("Can't instantiate Policy"); }

                m_wmi = new PTHostServices.PTCommon.NET.BIOS.CBiosWmi(false);
                if (m_wmi != null)
                {
                    byte[] pbyBIOSSecurityVersion;
                    // A non-OK return is not treated as an error. Only the logging is skipped and
                    // initialization continues.
                    uint uiRes = m_wmi.GetBIOSSecurityVersion(out pbyBIOSSecurityVersion);
                    if (uiRes == (uint)enHS_RETURN_CODES.PT_OK)
                    {
                        // Logs the bytes at indexes 0 and 2 of the returned array, so the array
                        // must have at least three elements when the call reports PT_OK.
                        m_log.LogFormatInformationMessage(GetType().ToString(), "DoInit",
                            "GetBIOSSecurityVersion returns {0}.{1}",
                            pbyBIOSSecurityVersion[0], pbyBIOSSecurityVersion[2]);
                    }
                }
                else
                {
                    m_log.LogCriticalMessage(GetType().ToString(), "DoInit", "m_wmi is null");
                    throw new ChpqException("wmi is null");
                }
            }
            catch (Exception)
            {
                // m_log may still be null here if GetLog returned null, so logging is guarded
                // before the rethrow.
                if (m_log != null) { m_log.LogCriticalMessage(GetType().ToString(), "DoInit", "Unable to communicate with System BIOS"); }
                throw new ChpqException("Unable to communicate with System BIOS");
            }

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "DoInit", "Completed");
        }

        #endregion

        #region Public Members
        /// <summary>
        /// extracts the domains from the input XML
        /// we need this because the BIOS Domain will be the only one... and will ignore all other input from Admin Console
        /// </summary>
        public void ExtractDomainData()
        {
            try
            {
                m_log.LogTraceInMessage(GetType().ToString(), "ExtractDomainData", "Started");
                // Reuses the list on repeated calls, so each call replaces the previous result
                // instead of appending to it.
                if (m_lstDomainNames == null)
                {
                    m_lstDomainNames = new List<string>();
                }
                else
                {
                    m_lstDomainNames.Clear();
                }
                // DomainNameDPXpath and NSMgr come from the base class. Matching no nodes leaves
                // the list empty, which makes the XML constructor throw.
                XmlNodeList nlDomains = m_xDoc.SelectNodes(DomainNameDPXpath, NSMgr);
                foreach (XmlNode node in nlDomains)
                {
                    m_log.LogFormatInformationMessage(GetType().ToString(), "ExtractDomainData",
                        "Domain {0} processed.", node.InnerText);
                    m_lstDomainNames.Add(node.InnerText.ToLowerInvariant());
                }
                m_log.LogInformationMessage(GetType().ToString(), "ExtractDomainData", "Domains processed.");
            }
            catch (Exception ex)
            {
                m_log.LogCriticalMessage(GetType().ToString(), "ExtractDomainData", "Unable to extract domain data from input XML");
                // Wraps any failure, such as an XPath or namespace error, keeping only the
                // original message.
                throw new ChpqException(ex.Message);
            }

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "ExtractDomainData", "Completed");
        }

        /// <summary>
        /// Returns PT_OK or the first failure code seen, and pbstrError carries the first failure
        /// message. A non-empty pbstrError passed in by the caller is kept in the per-user branches
        /// but overwritten when validation fails or no users are given.
        /// </summary>
        public int SetUserInput(ref string pbstrError)
        {
            m_log.LogTraceInMessage(GetType().ToString(), "SetUserInput", "Started");
            int plResult = (int)enHS_RETURN_CODES.PT_OK;

            Validate();
            if (ValidationSuccessful)
            {
                if (prop_bSaveXML)
                {
                    // The GUID in the name gives each save its own file, unlike the fixed name
                    // used for invalid input, which is overwritten every time.
                    m_xDoc.Save(m_sLogPath + "\\BIOSDomain" +
                        m_xDoc.DocumentElement.Name + Guid.NewGuid().ToString() + ".xml");
                }
                UInt32 uiRv;
                if (m_lstPTUserData.Count > 0)
                {
                    foreach (PTUserData data in m_lstPTUserData)
                    {
                        // Clears the per-user token policy, so the update is sent without one.
                        data.m_abyPerUserTokenPolicy = null;
                        uiRv = SetPTUser(enManageUserActions.UpdateToken, data);
                        if (uiRv == (UInt32)enHS_RETURN_CODES.PT_OK)
                        {
                            m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput",
                                "Successfully updated user token info for PT User '{0}' in BIOS Domain", data.prop_sDisplayUserName);
                        }
                        else if (uiRv == (UInt32)PTBiosUserReasonCodes.PT_BIOS_USER_NOT_EXISTS)
                        {
                            string sError = string.Format("PT User '{0}' does not exist in BIOS Domain", data.prop_sDisplayUserName);
                            m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", sError);
                            // First failure wins. For example, if user A does not exist and user B
                            // then fails with 0x5, the result stays PT_USER_DOES_NOT_EXIST and the
                            // message stays A's. User B is still attempted.
                            plResult = (plResult == (int)enHS_RETURN_CODES.PT_OK) ? (int)enHS_RETURN_CODES.PT_USER_DOES_NOT_EXIST : plResult;
                            pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sError : pbstrError;
                        }
                        else
                        {
                            string sError = string.Format("Failed to update token credentials for PT User '{0}' in BIOS Domain: plAddUserResult: 0x{1:X}", data.prop_sDisplayUserName, uiRv);
                            m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", sError);
                            // The raw SetPTUser code is narrowed to int and becomes the result
                            // only if no earlier user failed.
                            plResult = (plResult == (int)enHS_RETURN_CODES.PT_OK) ? (int)uiRv : plResult;
                            pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sError : pbstrError;
                        }
                    }
                }
                else
                {
                    pbstrError = "No user information provided in input XML.";
                    m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", pbstrError);
                    // An empty user list counts as invalid XML even though validation passed.
                    plResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                }
            }
            else
            {
                plResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                pbstrError = ValidationError;
                m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", "XML file is invalid: {0} ", pbstrError);

                if (prop_bSaveXML)
                {
                    m_xDoc.Save(m_sLogPath + "\\BIOSDomain_TCM_SetUserInput_Invalid.xml");
                }
            }

            m_log.LogTraceOutMessage(GetType().ToString(),
                "SetUserInput", "Completed with " + plResult.ToString("X"));
            return plResult;
        }
        #endregion
    }
}
