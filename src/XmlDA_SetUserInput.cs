/*
 * Reads a user-management request from an XML document aimed at the BIOS domain and carries it out
 * through the BIOS WMI interface. The XML constructor runs DoLocalInit to get the logger and a WMI
 * connection, then ExtractDomainData to read the domain name and activation command, and rejects
 * any document whose domain is not "bios" before ExtractUserData fills the user list. SetUserInput
 * then validates the document and, depending on the command, adds, edits or removes each listed
 * user through SetPTUser, reporting the first failure code. DeleteAllBIOSUsers instead enumerates
 * the users the BIOS already holds and removes each one through SetPTUserUUK.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using HpProtectTools.PTCommon.Xml;
using PTHostServices.PTCommon.NET.BIOS;

namespace BIOSDomain
{
    #region XML SetUserInput ========================================================
   
    /// <summary>
    /// Shares m_log, m_wmi, m_xDoc, NSMgr and m_lstPTUserData with its base class; every method
    /// here logs through m_log, so DoLocalInit must have run first.
    /// </summary>
    public class CXmlDA_SetUserInput : CDA_SetUserInput
    {
        #region Private members =========================================================

        /// <summary>
        /// Stays empty when the domain node is absent, which makes the constructor's "bios" check
        /// fail and throw.
        /// </summary>
        private string m_sDomainName = string.Empty;
        /// <summary>
        /// Stays empty when the command node is absent, so ExtractUserData receives false and
        /// SetUserInput's switch falls to its default case.
        /// </summary>
        private string m_sActivationCommand = string.Empty;

        #endregion


        #region Public properties =========================================================

        public string prop_sDomainName
        {
            get { return m_sDomainName; }
        }
        public string prop_sActivationCommand
        {
            get { return m_sActivationCommand; }
        }
        
        #endregion


        #region Constructor ============================================================

        /// <summary>
        /// Only sets up logging and WMI; no XML is read, so both properties stay empty.
        /// </summary>
        public CXmlDA_SetUserInput()
        {
            DoLocalInit();
        }

        /// <summary>
        /// The order is required: DoLocalInit sets m_log, which ExtractDomainData and the logging
        /// calls use, and the domain check needs the extracted name.
        /// </summary>
        public CXmlDA_SetUserInput(XmlDocument xmlUser)
            : base(xmlUser)
        {
            // constructor

            // Complete Initialisation of the Class Instance
            DoLocalInit();

            m_log.LogFormatInformationMessage(GetType().ToString(), "CXmlDA_SetUserInput", "After DoLocalInit()");

            ExtractDomainData();

            m_log.LogFormatInformationMessage(GetType().ToString(), "CXmlDA_SetUserInput", "After ExtractDomainData()");

            // Comparison is case-insensitive, so "BIOS" or "Bios" pass; an empty or missing domain
            // name throws, naming the domain it received.
            if (prop_sDomainName.ToLowerInvariant() != "bios")
            {
                throw new HpProtectTools.PTCommon.ChpqException("BIOS Domain received DA_SetUserInput.xml intended for " + prop_sDomainName + " domain.");
            }

            // Passes true only when the command is "adduser" in any letter case; edit, remove or
            // unknown commands pass false.
            ExtractUserData(prop_sActivationCommand.ToLowerInvariant() == "adduser");

        }

        /// <summary>
        /// Any failure here ends construction with a ChpqException, so an instance only exists once
        /// logging and the BIOS WMI connection are available.
        /// </summary>
        private void DoLocalInit()
        {
            try
            {
                // The null case throws inside this try, so the catch below re-wraps it and the
                // final message carries the text twice.
                if ((m_log = HpProtectTools.PTLog.CPTLog.GetLog()) == null)
                {
                    throw (new HpProtectTools.PTCommon.ChpqException("Unable to instantiate logging"));
                }
            }
            catch (Exception eLog)
            {
                throw (new HpProtectTools.PTCommon.ChpqException("Unable to instantiate logging. Exception: " + eLog.Message));
            }
            m_log.LogTraceInMessage(GetType().ToString(), "DoLocalInit", "Started");

         

            // Any exception from creating CBiosWmi or from the version query is logged as critical
            // and rethrown, so an unreachable BIOS makes the constructor fail.
            try // do domain communication validation
            {
                // Access to the WMI BIOS interface :
                m_wmi = new CBiosWmi(false);
                if (m_wmi == null)
                {
                    m_log.LogCriticalMessage(GetType().ToString(), "DoLocalInit", "m_wmi is null");
                    throw (new HpProtectTools.PTCommon.ChpqException("wmi is null"));
                }
                else
                {
                    byte[] IndicationofBiosSecurityVer;
                    // A non-zero return code is not treated as an error; it only skips the version
                    // log line.
                    uint RetCode = m_wmi.GetBIOSSecurityVersion(out IndicationofBiosSecurityVer);
                    if (RetCode == 0)
                    {
                        // Logs bytes at index 0 and 2 of the returned array in a "{0}.{1}" form;
                        // byte 1 is not shown.
                        m_log.LogFormatInformationMessage(GetType().ToString(), "DoInit", "GetBIOSSecurityVersion returns {0}.{1}", (IndicationofBiosSecurityVer[0]), (IndicationofBiosSecurityVer[2]));
                   }
                }
            }
            catch (Exception eComm)
            {
                m_log.LogCriticalMessage(GetType().ToString(), "DoLocalInit", "Unable to communicate with System BIOS. Exception: " + eComm.Message);
                throw (new HpProtectTools.PTCommon.ChpqException("Unable to communicate with System BIOS. Exception: " + eComm.Message));
            }
            
            m_log.LogFormatTraceOutMessage(GetType().ToString(), "DoLocalInit", "Completed");
        }
        #endregion


        #region XML Extraction =========================================================

        /// <summary>
        /// Each missing node leaves its field unchanged rather than clearing it. Any XPath or
        /// namespace error is logged and rethrown as a ChpqException carrying only the original
        /// message.
        /// </summary>
        public void ExtractDomainData()
        {
            try
            {
                m_log.LogTraceInMessage(GetType().ToString(), "ExtractDomainData", "Started");

                XmlNode xn;

                xn = m_xDoc.SelectSingleNode(DomainNameDPXpath, NSMgr);
                if (xn != null)
                {
                    m_sDomainName = xn.InnerText;
                }

                xn = m_xDoc.SelectSingleNode(ActivationCommandXpath, NSMgr);
                if (xn != null)
                {
                    m_sActivationCommand = xn.InnerText;
                }

            }
            catch (Exception e)
            {
                m_log.LogCriticalMessage(GetType().ToString(), "ExtractDomainData", "Unable to extract domain data from input XML");

                throw (new HpProtectTools.PTCommon.ChpqException(e.Message));
            }
            
            m_log.LogFormatTraceOutMessage(GetType().ToString(), "ExtractDomainData", "Completed");
        }
        #endregion


        #region SetUserInput- do the specified action =========================================================

        /// <summary>
        /// Returns 0 on success, otherwise the first non-zero code met; later failures are only
        /// logged. pbstrError is written only for invalid XML and for edit failures, so callers
        /// should not rely on it for add or remove.
        /// </summary>
        public int SetUserInput(ref string pbstrError)
        {
            m_log.LogTraceInMessage(GetType().ToString(), "SetUserInput", "Started");
            int Res = 0;
            int iUserResult = 0;
            string sErrText;
            
            // Validate must run before ValidationSuccessful and ValidationError are read.
            Validate();

            if (ValidationSuccessful)
            {
                if (prop_bSaveXML)
                {
                    // The file name is built from the root element name, e.g. a root
                    // "DA_SetUserInput" gives m_sLogPath + "\BIOSDomainDA_SetUserInput.xml".
                    m_xDoc.Save(m_sLogPath + "\\BIOSDomain" + m_xDoc.DocumentElement.Name + ".xml");
                }

                // The command is read again from the document through the pt(...) XPath rather
                // than taken from m_sActivationCommand.
                XmlNode xn = m_xDoc.SelectSingleNode("//" + pt(enNodes.ActivationCommand.ToString()), NSMgr);
                string sCmd = xn.InnerText;

                switch (sCmd.ToLowerInvariant())
                {
                    case "adduser":
                        // An empty user list is logged as an error but Res stays 0, so the call
                        // still reports success.
                        if (m_lstPTUserData.Count > 0)
                        {
                            // A non-zero policy result stops the add before any user is touched
                            // and becomes the return value.
                            Res = (int)EnsureSystemPolicyIsSet();
                            if (Res != 0) break;

                            // The loop does not stop on failure. For example, if user A already
                            // exists and user B hits the full-table code, Res becomes
                            // PT_USER_ALREADY_EXIST and B's code is only logged.
                            foreach (PTUserData ptUser in m_lstPTUserData)
                            {
                                iUserResult = (int)SetPTUser(enManageUserActions.AddUser, ptUser);
                                if (iUserResult == 0)
                                {
                                    m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", "PT User '{0}' added to BIOS Domain", ptUser.prop_sDisplayUserName);
                                }
                                else if ((uint)iUserResult == (uint)PTBiosUserReasonCodes.PT_BIOS_USER_EXISTS)
                                {
                                    m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", "PT User '{0}' already exists in BIOS Domain", ptUser.prop_sDisplayUserName);
                                    // The BIOS reason code is mapped to the host-service code,
                                    // whereas the full-table and other cases return the raw BIOS
                                    // result.
                                    Res = (Res == 0) ? (int)enHS_RETURN_CODES.PT_USER_ALREADY_EXIST : Res;
                                }
                                else if ((uint)iUserResult == (uint)PTBiosUserReasonCodes.PT_BIOS_USE_STRUCT_FULL)
                                {
                                    m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", "PT User '{0}' not added. Max users already exist in BIOS Domain", ptUser.prop_sDisplayUserName);
                                    Res = (Res == 0) ? iUserResult : Res;
                                }
                                else
                                {
                                    m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput",
                                        "Failed to Add User '{0}' to BIOS Domain: plAddUserResult: 0x{1:X}", ptUser.prop_sDisplayUserName, iUserResult);
                                    Res = (Res == 0) ? iUserResult : Res;
                                }
                            }
                        }
                        else
                        {
                            m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", "No user information provided in input XML.");
                        }
                        break;

                    // Unlike adduser, an empty list here is not logged and simply returns 0.
                    case "edituser":
                        foreach (PTUserData ptUser in m_lstPTUserData)
                        {
                            iUserResult = (int)SetPTUser(enManageUserActions.EditUser, ptUser);
                            if (iUserResult == 0)
                            {
                                m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", "PT User '{0}' edited in BIOS Domain", ptUser.prop_sDisplayUserName);
                            }
                            else if ((uint)iUserResult == (uint)PTBiosUserReasonCodes.PT_BIOS_USER_NOT_EXISTS)
                            {
                                sErrText = string.Format("PT User '{0}' does not exist in BIOS  Domain. Edit failed.", ptUser.prop_sDisplayUserName);
                                m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", sErrText);
                                Res = (Res == 0) ? (int)enHS_RETURN_CODES.PT_USER_DOES_NOT_EXIST : Res;
                                // Keeps the first error text and never overwrites a non-empty
                                // string supplied by the caller.
                                pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sErrText : pbstrError;
                            }
                            else
                            {
                                sErrText = string.Format("Failed to Edit User '{0}' to BIOS Domain: plAddUserResult: 0x{1:X}", ptUser.prop_sDisplayUserName, iUserResult);
                                m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", sErrText);
                                Res = (Res == 0) ? iUserResult : Res;
                                pbstrError = (string.IsNullOrEmpty(pbstrError)) ? sErrText : pbstrError;
                            }
                        }
                        break;

                    case "removeuser":
                        foreach (PTUserData ptUser in m_lstPTUserData)
                        {
                            iUserResult = (int)SetPTUser(enManageUserActions.RemoveUser, ptUser);
                            if (iUserResult == 0)
                            {
                                m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", "PT User '{0}' removed from BIOS Domain", ptUser.prop_sDisplayUserName);
                            }
                            else if ((uint)iUserResult == (uint)PTBiosUserReasonCodes.PT_BIOS_USER_NOT_EXISTS)
                            {
                                m_log.LogFormatInformationMessage(GetType().ToString(), "SetUserInput", "PT User '{0}' does not exist in BIOS Domain.  Remove failed.", ptUser.prop_sDisplayUserName);
                                // A missing user is mapped to PT_USER_DOES_NOT_EXIST but, unlike
                                // the edit case, no error text is returned.
                                Res = (Res == 0) ? (int)enHS_RETURN_CODES.PT_USER_DOES_NOT_EXIST : Res;
                            }
                            else
                            {
                                m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput",
                                    "Failed to Remove User '{0}' to BIOS Domain: plAddUserResult: 0x{1:X}", ptUser.prop_sDisplayUserName, iUserResult);
                                Res = (Res == 0) ? iUserResult : Res;
                            }
                        }
                        break;

                    default:
                        // Reached for any other command text, including an empty command node.
                        Res = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
                        m_log.LogErrorMessage(GetType().ToString(), "SetUserInput", "Invalid Command: " + Res.ToString("X"));
                        break;
                }
            }
            else
            {
                // The validation message is copied into pbstrError so the caller learns why the
                // XML was rejected.
                Res = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                pbstrError = ValidationError;
                m_log.LogFormatErrorMessage(GetType().ToString(), "SetUserInput", "XML file is invalid: {0} ", pbstrError);
                if (prop_bSaveXML)
                {
                    m_xDoc.Save(m_sLogPath + "\\BIOSDomain_DA_SetUserInput_Invalid.xml");
                }
            }
            
            // Res is logged in hexadecimal, matching the 0x{1:X} codes logged per user.
            m_log.LogTraceOutMessage(GetType().ToString(), "SetUserInput", "Completed with " + Res.ToString("X"));

            return Res;
        }
        #endregion


        /// <summary>
        /// Returns 0 when every user is removed or none exist, the first failing code otherwise,
        /// 0xFF when the capability query returns 0 or the user list cannot be read, and
        /// PT_EXCEPTION on any exception.
        /// </summary>
        public uint DeleteAllBIOSUsers()
        {
            uint RetCode = 0xFF;
            m_log.LogTraceInMessage(GetType().ToString(), "DeleteAllBIOSUsers", "Started DeleteAllBIOSUsers");

            try
            {
                // get a list of all the users
                Dictionary<string, CPTBiosUser> Users = null;

                // get the capabilities
                uint cap = 0x00000000;
                // Only a non-zero result lets the delete proceed; the value written to cap is not
                // read afterwards.
                if (m_wmi.LegacyGetBIOSCapabilities(ref cap) != 0)
                {
                    // attempt to get the list
                    if (m_wmi.GetPTUsersList(out Users))
                    {
                        m_log.LogInformationMessage(GetType().ToString(), "DeleteAllBIOSUsers", "PT Users Count: " + Users.Count);

                        // iterate as long as there are more users
                        if (Users.Count > 0)
                        {
                            // Records the first failure so the remaining users are still
                            // attempted.
                            uint FirstErrorCode = 0;
                            foreach (KeyValuePair<string, CPTBiosUser> u in Users)
                            {
                                // Convert the SecureString Name to a Char Array
                                string UserAccountName = new string(HpProtectTools.PTCommon.CPTConvert.SecureStringToUnicodeCharArray(u.Value.Name));

                                // delete the user
                                byte act = enManageUserActionsToByte(enManageUserActions.RemoveUser);
                                // Without UUK support RetCode is not updated for this user, so it
                                // keeps its earlier value: with the initial 0xFF every user is
                                // logged as failed and 0xFF is returned.
                                if (m_wmi.prop_bUUKCapability) { RetCode = SetPTUserUUK(act, null, u.Value.Sid, UserAccountName, u.Value.NTDomain, null, null, null, null, null, false); }
                                else { m_log.LogFormatErrorMessage(GetType().ToString(), "DeleteAllBIOSUsers", "Unified User Key (UUK) is not supported. 'Remove User' action not performed!"); }

                                if (RetCode == 0)
                                {
                                    m_log.LogInformationMessage(GetType().ToString(), "DeleteAllBIOSUsers", "Deleted User: " + UserAccountName);
                                }
                                else
                                {
                                    m_log.LogFormatErrorMessage(GetType().ToString(), "DeleteAllBIOSUsers", "Failed to delete User: {0}.  RetCode: 0x{1:X}", UserAccountName, RetCode);
                                    FirstErrorCode = (FirstErrorCode == 0) ? RetCode : FirstErrorCode;
                                }
                            }
                            // When nothing failed, RetCode holds the last user's result, which is
                            // then 0.
                            RetCode = (FirstErrorCode == 0) ? RetCode : FirstErrorCode;
                        }
                        else
                        {
                            // An empty BIOS user list counts as success.
                            RetCode = 0x00;
                        }
                    }
                }

            }
            catch (Exception Ex)
            {
                // log unhandled exception
                m_log.LogErrorMessage(GetType().ToString(), "DeleteAllBIOSUsers", "Error: " + Ex.Message);
                // The exception is swallowed and turned into a return code, so callers must check
                // the value rather than catch.
                RetCode = (uint)enHS_RETURN_CODES.PT_EXCEPTION;
            }
            finally
            {
                // Runs on every path, including after the exception branch, so the final code is
                // always logged.
                m_log.LogFormatTraceOutMessage(GetType().ToString(), "DeleteAllBIOSUsers", "Completed with 0x{0:X}", RetCode);
            }

            return RetCode;
        }
    }
    #endregion
}
