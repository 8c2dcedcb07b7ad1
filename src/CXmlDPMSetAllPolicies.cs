/*
 * Takes a DPM SetAllPolicies input document and applies its BIOS part to the System BIOS. The
 * constructor validates the XML and throws with the validation text when it fails. It then gathers
 * the lowercased DomainPolicy domain names and the OneStepLogon command, and collects SpareKey and
 * user data through base methods. SetSystemPolicy acts only when the BIOS domain is listed. It
 * writes the OneStepLogon byte through SetDomainPolicy, then the SpareKey policy, and only if both
 * return 0 does it update the token policy and SpareKey blob of each listed user. The first
 * nonzero code it meets is the one returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using HpProtectTools.PTCommon;
using HpProtectTools.PTPolicy;
using HpProtectTools.PTLog;
using HpProtectTools.PTCommon.Xml;
using PTHostServices.PTCommon.NET.BIOS;

namespace BIOSDomain
{
    public class CXmlDPMSetAllPolicies : CDPM_SetAllPoliciesInput
    {
        #region Class Members

        /// <summary>
        /// Lowercased domain names from DomainPolicy. Lowercasing lets SetSystemPolicy test for the
        /// BIOS domain regardless of case in the input.
        /// </summary>
        private List<string> m_lstDomainNames = null;
        #endregion

        #region Public properties
        public string prop_sOneStepLogonPolicyCommand
        {
            get { return m_sOneStepLogonPolicyCommand; }
        }
        /// <summary>
        /// Lowercased OneStepLogonPolicy text, or empty when the element is absent. SetDomainPolicy
        /// turns only "enabled" and "disabled" into a BIOS write.
        /// </summary>
        private string m_sOneStepLogonPolicyCommand = string.Empty;
        
        #endregion

        #region Constructor

        /// <summary>
        /// BIOS domain constructor.
        ///  - Validates the passed XmlDocument and extracts domain, SpareKey and user data
        /// </summary>
        /// <param name="xDoc">XmlDocument of Dynamic policy data</param>
        public CXmlDPMSetAllPolicies(XmlDocument xDoc)
            : base(xDoc)
        {
            // DoInit reports invalid XML through hr and sResult instead of throwing. The
            // constructor turns that into a ChpqException carrying the validation error.
            int hr = 0;
            string sResult = string.Empty;

            DoInit(ref hr, ref sResult);
            if (0 != hr)
            {
                throw new ChpqException(sResult);
            }
            
            // Extraction runs only on XML that passed validation. Domain data comes first, then
            // the SpareKey data and user data gathered by the base class.
            ExtractDomainData();            
            base.ExtractSpareKeyData();
            base.ExtractUserData(false);
        }

        /// <summary>
        /// Initializes logging, policy and WMI access and validates the input XML
        /// </summary>
        /// <param name="iResult"></param>
        /// <param name="sResult"></param>
        private void DoInit(ref int iResult, ref string sResult)
        {
            try
            {
                // Any exception in this block is replaced by one ChpqException with a generic BIOS
                // message. Only the validation failure is reported through the ref parameters.
                m_log = CPTLog.GetLog();
                if (null == m_log)
                {
                    throw new ChpqException("Can't instantiate logging");
                }

                m_log.LogTraceInMessage(this.GetType().ToString(), "DoInit", "Started");

                m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.PT2007);
                if (null == m_cPTPolicy)
                {
                    throw new ChpqException("Can't instantiate Policy");
                }

                m_lstDomainNames = new List<string>();
                if (null == m_lstDomainNames)
                {
                    throw new ChpqException("Can't instantiate m_lstDomainNames");
                }

                // The result is read from ValidationSuccessful, not from the return value of
                // Validate.
                this.Validate();
                if (this.ValidationSuccessful)
                {
                    if (this.prop_bSaveXML)
                    {
                        // A new GUID in each name keeps every valid input as a separate file. The
                        // invalid-input file below uses one fixed name and is overwritten each
                        // time.
                        m_xDoc.Save(m_sLogPath + "\\BIOSDomain" + m_xDoc.DocumentElement.Name + System.Guid.NewGuid().ToString() + ".xml");
                    }
                }
                else
                {
                    iResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                    sResult = base.ValidationError;
                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "DoInit", "XML file is invalid: {0} ", base.ValidationError);
                    if (this.prop_bSaveXML)
                    {
                        m_xDoc.Save(m_sLogPath + "\\BIOSDomain_DPM_SetAllPolicies_Invalid.xml");
                    }
                }

                // WMI is still created after a validation failure. The constructor throws only
                // after DoInit returns.
                m_wmi = new CBiosWmi(false);
                if (null != m_wmi)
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
                if (null != m_log)
                    m_log.LogCriticalMessage(this.GetType().ToString(), "DoInit", "Unable to communicate with System BIOS");
                throw new ChpqException("Unable to communicate with System BIOS");
            }
            

            m_log.LogFormatTraceOutMessage(this.GetType().ToString(), "DoInit", "Completed");
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Extract transaction data from input XmlDocument and set appropriate 
        /// metrics in corresponding transaction data elements
        /// </summary>
        public void ExtractDomainData()
        {
            try
            {
                m_log.LogTraceInMessage(this.GetType().ToString(), "ExtractDomainData", "Started");

                // Clear out Domains if we called it before
                if (null == m_lstDomainNames)
                {
                    m_lstDomainNames = new List<string>();
                }
                else
                {
                    m_lstDomainNames.Clear();
                }

                // Extract DomainNames from input document DomainPolicy
                XmlNodeList nlDomainNames = m_xDoc.SelectNodes(DomainNameDPXpath, NSMgr);
                foreach (XmlNode xnDomain in nlDomainNames)
                {
                    m_log.LogFormatInformationMessage(this.GetType().ToString(), "ExtractDomainData", "Domain {0} processed.", xnDomain.InnerText);

                    // Each matching node adds its lowercased text. Duplicates are kept, which does
                    // not affect the Contains check in SetSystemPolicy.
                    m_lstDomainNames.Add(xnDomain.InnerText.ToLowerInvariant());
                }
                m_log.LogInformationMessage(this.GetType().ToString(), "ExtractDomainData", "Domains processed.");
                
                XmlNode xnOutput = m_xDoc.SelectSingleNode(OneStepLogonPolicyXpath, NSMgr);

                if (null != xnOutput)
                {
                    m_log.LogFormatInformationMessage(this.GetType().ToString(), "ExtractDomainData", "OneStepLogon '{0}' processed.", xnOutput.InnerText);
                    m_sOneStepLogonPolicyCommand = xnOutput.InnerText.ToLowerInvariant();
                }
                else
                {
                    m_log.LogFormatInformationMessage(this.GetType().ToString(), "ExtractDomainData", "No value passed for OneStepLogonPolicy command.  Setting to empty string.");
                    m_sOneStepLogonPolicyCommand = string.Empty;
                }

                m_log.LogInformationMessage(this.GetType().ToString(), "ExtractDomainData", "OneStepLogon command processed.");
            }
            catch (Exception e)
            {
                m_log.LogCriticalMessage(this.GetType().ToString(), "ExtractDomainData", "Unable to extract domain data from input XML");
                // Only the message is carried over into the new ChpqException.
                throw new ChpqException(e.Message);
            }
            m_log.LogFormatTraceOutMessage(this.GetType().ToString(), "ExtractDomainData", "Completed");
        }

        /// <summary>
        /// Sets system policy based on passed settings in input XML.
        /// Iterates over TransactionData to interpret appropriate actions.
        /// </summary>
        /// <param name="pbstrError"> Error Message </param>
        /// <returns> Method Result</returns>
        public uint SetSystemPolicy(ref string pbstrError)
        {
            m_log.LogTraceInMessage(this.GetType().ToString(), "SetSystemPolicy", "Started");

            uint uiResult = 0xFF;
            uint uiCurrentResult = 0;
            // The enum name is lowercased so that it matches the lowercased list. When BIOS is not
            // listed, nothing is sent to the BIOS and 0 is returned.
            if (!m_lstDomainNames.Contains(CDomainValue.enKnown.BIOS.ToString().ToLowerInvariant()))
            {
                m_log.LogInformationMessage(this.GetType().ToString(), "SetSystemPolicy", "BIOS domain not listed under DomainPolicy.  No further action will be taken.");
                uiResult = 0;
            }
            else 
            {
                // Pass policy setting to the System BIOS
                uiResult = SetDomainPolicy();

                // Call CXmlBaseForBIOSDomain.SetSpareKeyPolicy()
                uiCurrentResult = base.SetSpareKeyPolicy();
                // The SetDomainPolicy result takes precedence. The SpareKey result is used only
                // when the domain step returned 0.
                uiResult = (uiResult == 0 ? uiCurrentResult : uiResult);

                // Update any user data in the System BIOS
                if (uiResult == 0)
                {
                    if (m_lstPTUserData.Count > 0)
                    {
                        foreach (PTUserData ptUser in m_lstPTUserData)
                        {
                            // Each user is sent as a ModifyExisting command with four zero bytes,
                            // the user's SID, the per-user token policy and the SpareKey blob. The
                            // other fields are passed as null.
                            uiCurrentResult = base.SetPTUserUUK(
                                (byte)enSetUserCommand.ModifyExisting, BitConverter.GetBytes((UInt32)0), ptUser.prop_sSID, null, null, null, null, null, ptUser.prop_abyPerUserTokenPolicy, ptUser.prop_abySpareKeyBlob, false);
                            if (uiCurrentResult == 0)
                            {
                                m_log.LogFormatInformationMessage(this.GetType().ToString(), "SetSystemPolicy", "Successfully set token policy for PT User '{0}' in BIOS Domain", ptUser.prop_sDisplayUserName);
                            }
                            else if (uiCurrentResult == (uint)PTBiosUserReasonCodes.PT_BIOS_USER_NOT_EXISTS)
                            // User not found
                            {
                                m_log.LogFormatInformationMessage(this.GetType().ToString(), "SetSystemPolicy", "PT User '{0}' does not exist in BIOS Domain", ptUser.prop_sDisplayUserName);
                                // The loop continues after a failure, but only the first nonzero
                                // code is kept. Example: user A returns PT_BIOS_USER_NOT_EXISTS
                                // and user B another error, so the method returns the not-exists
                                // code.
                                uiResult = (uiResult == 0 ? uiCurrentResult : uiResult);
                            }
                            else
                            {
                                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetSystemPolicy", "Failed to set token policy for PTUser '{0}' in BIOS Domain: plAddUserResult: 0x{1:X}", ptUser.prop_sDisplayUserName, uiCurrentResult);
                                uiResult = (uiResult == 0 ? uiCurrentResult : uiResult);
                            }
                        }
                    }
                    else
                    {
                        m_log.LogFormatInformationMessage(this.GetType().ToString(), "SetSystemPolicy", "No user information provided. Will not set user policy in BIOS Domain at this time.");
                    }
                }
                else
                {
                    // pbstrError is written only on this path, when the domain step or the
                    // SpareKey step returned nonzero.
                    pbstrError = "SetDomainPolicy() failed with " + uiResult.ToString("X");
                    m_log.LogErrorMessage(this.GetType().ToString(), "SetSystemPolicy", pbstrError);
                }
            }

            m_log.LogTraceOutMessage(this.GetType().ToString(), "SetSystemPolicy", "Completed: " + uiResult.ToString("X"));

            return uiResult;
        }

        /// <summary>
        /// Sets BIOS policy to enable OneStepLogon and Disable OneStepLogon.
        /// Any other OneStepLogonPolicy value leaves the BIOS policy unchanged.
        /// </summary>
        /// <returns></returns>
        internal uint SetDomainPolicy()
        {
            m_log.LogFormatTraceInMessage(this.GetType().ToString(), "SetDomainPolicy", "Started");

            // Returns 0 without touching the BIOS when m_wmi is null. Returns the read or write
            // result from the BIOS otherwise, and 0xFF on an exception.
            uint hResult = 0;

            try
            {
                if (m_wmi != null)
                {
                    byte[] abyCurrentPolicy = new byte[2];
                    // Reads the current two-byte policy so that byte 1 is written back unchanged.
                    hResult = m_wmi.GetSystemPolicy(out abyCurrentPolicy);
                    if (hResult == 0)
                    {
                        byte[] abyNewPolicy = new byte[2];
                        // Only byte 0 changes: 1 for "enabled", 0 for "disabled". Any other
                        // command, including an empty one, sets 99.
                        abyNewPolicy[1] = abyCurrentPolicy[1];
                        if (prop_sOneStepLogonPolicyCommand.ToLowerInvariant() == enStatusValueToSet.Enabled.ToString().ToLowerInvariant())
                        {
                            abyNewPolicy[0] = 1;
                        }
                        else if (prop_sOneStepLogonPolicyCommand.ToLowerInvariant() == enStatusValueToSet.Disabled.ToString().ToLowerInvariant())
                        {
                            abyNewPolicy[0] = 0;
                        }
                        else
                        {
                            // 99 marks "no change", so the write below is skipped and the
                            // successful read result 0 is returned.
                            abyNewPolicy[0] = 99;
                            m_log.LogFormatInformationMessage(this.GetType().ToString(), "SetDomainPolicy", "Invalid OneStepLogonPolicy command value: '{0}'.  Will not call SetSystemPolicy.", prop_sOneStepLogonPolicyCommand);
                        }
                        m_log.LogInformationMessage(this.GetType().ToString(), "SetDomainPolicy", "OneStepLogon byte set to: " + abyNewPolicy[0]);

                        // Only 0 or 1 is ever written to the BIOS.
                        if (abyNewPolicy[0] == 0 || abyNewPolicy[0] == 1)
                        {
                            if (this.prop_bSaveXML)
                            {
                                this.DearAby(abyNewPolicy, "XmlDPM_SetAllPolicies_abySystemPolicy.txt");
                            }
                            hResult = m_wmi.SetSystemPolicy(abyNewPolicy);
                        }
                    }


                }
            }
            catch (Exception e)
            {
                m_log.LogFormatErrorMessage(this.GetType().ToString(), "SetDomainPolicy", "Exception occurred: '{0}'", e.Message);
                hResult = 0xFF;
            }

            m_log.LogFormatTraceOutMessage(this.GetType().ToString(), "SetDomainPolicy", "Completed with {0}", hResult);

            return hResult;
        }

        #endregion

    }
}
