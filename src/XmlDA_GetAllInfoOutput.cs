/*
 * Builds the BIOS domain's GetAllInfo output document from the current firmware state.
 * Construction sets up logging, PT policy and the WMI link. When the firmware reports
 * bAuthNextSupported, it also reads the user list once into m_colBiosUsers. GetAllInfo then loads
 * a default template from resources and marks it Activated when IsBIOSDomainActivated finds users
 * and the policy bit. For elevated callers it adds those users, then validates the document and
 * saves it when policy allows.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using BIOSDomain.Properties;
using PTHostServices.PTCommon;
using PTHostServices.PTCommon.NET.BIOS;
using HpProtectTools.PTCommon;
using HpProtectTools.PTCommon.Xml;
using HpProtectTools.PTLog;
using HpProtectTools.PTPolicy;
using PTHostServices.PTCommon.NET;

namespace BIOSDomain
{
    internal class CXmlDA_GetAllInfoOutput : CDA_GetAllInfoOutput
    {
        // Private member variables
        private CPTLog m_log;
 
        private CPTPolicy m_cPTPolicy;

        private CBiosWmi m_wmi;
        /// <summary>
        /// This field stays null when bAuthNextSupported is false. PTBIOSUserCount treats null as
        /// zero users.
        /// </summary>
        private Dictionary<string, CPTBiosUser> m_colBiosUsers;

        public Dictionary<string,CPTBiosUser> prop_colBiosUsers
        {
          get { return m_colBiosUsers; }
        }

        /// <summary>
        /// Helper function to count the ptbiosusers
        /// </summary>
        /// <returns>int</returns>
        public int PTBIOSUserCount
        {
            get
            {
                if( m_colBiosUsers != null)
			    {
				    return m_colBiosUsers.Count;
			    } 
                else
			    {
				    return 0;
			    }
            }
        }
        
        /// <summary>
        /// Log path variable
        /// </summary>
        private string m_sLogPath = string.Empty;

        public CXmlDA_GetAllInfoOutput(XmlDocument xmlDA_Get_AllInfo)
            : base(xmlDA_Get_AllInfo)
        {
            DoInit();
        }

        public CXmlDA_GetAllInfoOutput()
        {
            DoInit();
        }

        private void DoInit()
        {
            try
            {
                // Configure logging and policy access
                m_log = CPTLog.GetLog();
                if (m_log == null)
                {
                    throw new ChpqException("Unable to instatiate logging");
                }
                m_log.LogTraceInMessage(GetType().ToString(), "DoInit", "Started");
                // SetLoggingLocation fills m_sLogPath by ref, and the save paths in GetAllInfo are
                // built from it.
                CPTLog.SetLoggingLocation(ref m_sLogPath);
                m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.PT);
                if (m_cPTPolicy == null)
                {
                    throw new ChpqException("Can't instantiate Policy");
                }

                // The field is reset before the optional query, so a skipped query leaves it null
                // rather than holding earlier data.
                m_colBiosUsers = null;
                m_wmi = new CBiosWmi(false);
                if (m_wmi != null)
                {
                    bool bRetVal = false;
                    if (m_wmi.bAuthNextSupported)
                    {
                        // The user list is read only here. Later calls to GetAllInfo and
                        // IsBIOSDomainActivated use this snapshot rather than querying the
                        // firmware again.
                        bRetVal = m_wmi.GetPTUsersList(out m_colBiosUsers);
                        if (bRetVal)
                        {
                            m_log.LogFormatInformationMessage(GetType().ToString(), "DoInit", "m_wmi.GetPTUsersList succeeded");
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(GetType().ToString(), "DoInit", "m_wmi.GetPTUsersList Failed");
                        } 
                    }
                }
                else
                {
                    m_log.LogErrorMessage(GetType().ToString(), "DoInit", "Unable to instantiate CBIOSWmi");
                }
            }
            catch (Exception)
            {
                if (m_log != null)
                    m_log.LogCriticalMessage(GetType().ToString(), "DoInit", "Unable to communicate with System BIOS");
                throw new ChpqException("Unable to communicate with System BIOS");
            }

            m_log.LogFormatTraceOutMessage(GetType().ToString(), "DoInit", "Completed. BIOS has '{0}' PT Users", PTBIOSUserCount);
        }

        /// <summary>
        /// Helper function to see if we can save the XML files based on policy.
        /// </summary>
        private bool prop_bSaveXML
        {
            get
            {
                if (m_cPTPolicy != null)
                {
                    // The policy flag controls whether GetAllInfo writes its XML to the log
                    // folder. Without a policy object, nothing is saved.
                    return m_cPTPolicy.BIsSavingXMLEnabled;
                }
                return false;
            }
        }



        #region CDA_GetAllInfoOutput Members

        private bool GetAllInfoOutputDefault()
        {
            m_log.LogTraceInMessage(GetType().ToString(), "GetAllInfoOutputDefault",
                                    "Started");

            bool retVal = false;
            
            try
            {
                // The resource template replaces whatever m_xDoc held before. Any exception makes
                // this method return false, and GetAllInfo then returns PT_UNKNOWN.
                String sGetAllInfoOutputXml = Resources.DA_GetAllInfoOutput;
                m_xDoc.LoadXml(sGetAllInfoOutputXml);
                SetXmlDocument(m_xDoc);
                retVal = true;
            }
            catch (Exception e)
            {
                m_log.LogErrorMessage(GetType().ToString(), "GetAllInfoOutputDefault", "Exception: " + e.Message);
            }

            m_log.LogTraceOutMessage(GetType().ToString(), "GetAllInfoOutputDefault",
                                     "Completed with " + retVal);

            return retVal;
        }

        /// <summary>
        /// This will check to see if the BIOS Admin Password is enabled.
        /// It does this by calling LegacyGetBIOSSecurityStatus and checking bit 1 of the returned status.
        /// </summary>
        /// <returns>True if the bit is set
        ///          False if the bit is not set or call to WMI fails</returns>
        public bool IsBiosAdminPasswordEnabled()
        {
            m_log.LogTraceInMessage(GetType().ToString(), "IsBIOSAdminPasswordEnabled", "Started");
            bool retVal = false;
            
            try
            {
                uint uiSecurityStatus = 0;
                uint legacyGetBIOSSecurityStatusResult = 0;
                legacyGetBIOSSecurityStatusResult = m_wmi.LegacyGetBIOSSecurityStatus(ref uiSecurityStatus);
                if (legacyGetBIOSSecurityStatusResult == CBiosWmi.ERROR_SUCCESS)
                {
                    // Masking with 2 gives either 0 or 2, so "> 1" is true exactly when bit 1 is
                    // set. A status of 0x03 masks to 2 and returns true; 0x01 masks to 0 and
                    // returns false.
                    if ((uiSecurityStatus & 2u) > 1)
                    {
                        retVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.LogErrorMessage(GetType().ToString(), "IsBIOSAdminPasswordEnabled", "Exception " + e.Message);
            }

            m_log.LogTraceOutMessage(GetType().ToString(), "IsBIOSAdminPasswordEnabled",
                                     "Completed BIOS Admin: " + retVal);
            return retVal;
        }

        public int GetAllInfo(bool bIsProcessElevated)
        {
            m_log.LogTraceInMessage(GetType().ToString(), "GetAllInfo", "Started " + bIsProcessElevated);

            // The code stays PT_UNKNOWN only when the template fails to load; both branches below
            // overwrite it.
            int piRet = (int)enHS_RETURN_CODES.PT_UNKNOWN;

            if(GetAllInfoOutputDefault())
            {
                //BaseGetAllInfoOutput.GetDefaultXml puts in notactivated so we'll change to activated if activated
                if (IsBIOSDomainActivated())
                {
                    //set the activation state appropriately
                    XmlNode activationStateNode = m_xDoc.SelectSingleNode("//" + pt(enNodes.ActivationState.ToString()), NSMgr);
                    // The template's ActivationState is changed only when the domain is activated;
                    // otherwise the template value stays.
                    if (activationStateNode != null)
                    {
                        activationStateNode.InnerText = enActivationStateValue.Activated.ToString();
                    }
               }
              
                //as of PT 2 we need to supply the first and last names of all users
                if (bIsProcessElevated && prop_colBiosUsers != null)
                {
                    // Users are added only for elevated callers and only when the list was read at
                    // construction. Each FullName is converted from a secure string before being
                    // passed in.
                    string sPtUserNameString = string.Empty;
                    //Fill in PT Users if we are elevated
                    foreach (var ptBiosUser in prop_colBiosUsers)
                    {
                        sPtUserNameString = new string(CPTConvert.SecureStringToUnicodeCharArray(ptBiosUser.Value.FullName));
                        m_log.LogInformationMessage(GetType().ToString(), "GetAllInfo", "BEFORE calling AddUserToUserPolicy()...");
                        AddUserToUserPolicy(ptBiosUser.Value.NTDomain, ptBiosUser.Value.Username, ptBiosUser.Value.Sid, sPtUserNameString);
                        m_log.LogInformationMessage(GetType().ToString(), "GetAllInfo", "AFTER calling AddUserToUserPolicy().");
                    }
                }
                
                //Validate the XML
                if (Validate())
                {
                    // Success requires that the built document passes validation; saving happens
                    // only afterwards.
                    piRet = CBiosWmi.ERROR_SUCCESS;
                    //Save XML
                    if (prop_bSaveXML)
                    {
                        m_xDoc.Save(m_sLogPath + "\\BIOSDomain" + m_xDoc.DocumentElement.Name + ".xml");
                    }
                }
                else
                {
                    piRet = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                    m_log.LogErrorMessage(GetType().ToString(), "GetAllInfo", "XML failed validation: " + ValidationError);
                    // The invalid document is saved with an "_Invalid" suffix so it does not
                    // overwrite the valid-output file.
                    if (prop_bSaveXML)
                    {
                        //Save XML for Invalid Round Trip
                        m_xDoc.Save(m_sLogPath + "\\BIOSDomain" + m_xDoc.DocumentElement.Name + "_Invalid.xml");
                    }
                }
            }

            m_log.LogTraceOutMessage(GetType().ToString(), "GetAllInfo", "Completed " + piRet.ToString("X"));

            return piRet;
        }

        /// <summary>
        /// Determines if the BIOS Domain is activated.  We get the data by getting SystemPolicy
        /// from WMI and reading byte[1] bit0 to see if that bit is set.
        /// </summary>
        /// <returns>True if we're activated and False if not</returns>
        public bool IsBIOSDomainActivated()
        {
            // Both conditions must hold: at least one cached firmware user, and bit 0 of policy
            // byte [1]. For example, policy {0x00, 0x05} with two users gives true. With zero
            // users the result is false without reading the policy at all.
            m_log.LogFormatTraceInMessage(GetType().ToString(), "IsBIOSDomainActivated", "Started");
            bool bRetVal = false;
            uint dwResult = (uint)enHS_RETURN_CODES.PT_UNKNOWN;
            m_log.LogInformationMessage(GetType().ToString(), "IsBIOSDomainActivated", "Getting list of Users in BIOS Domain");
            //The List of PT User Objects must be greater than zero to be activated
            if (PTBIOSUserCount > 0)
            {
                m_log.LogFormatInformationMessage(GetType().ToString(), "IsBIOSDomainActivated", "BIOS has '{0}' PT Users", prop_colBiosUsers.Count);
                byte[] abySystemPolicy=null;
                    if (m_wmi != null)
                    {
                        dwResult = m_wmi.GetSystemPolicy(out abySystemPolicy);
                        // Checks the BIOS activation bit, the same bit ActivateDomain sets with
                        // BIOS_DOM_ACTIVATED_BIT.
                        if ((dwResult == CBiosWmi.ERROR_SUCCESS) && (abySystemPolicy != null) && ((abySystemPolicy[1] & 1) > 0))
                        {
                            bRetVal = true;
                        }
                    }
            }
            m_log.LogFormatTraceOutMessage(GetType().ToString(), "IsBIOSDomainActivated", "Completed with {0}", bRetVal.ToString());
            return bRetVal;
        }

        #endregion
    }
}
