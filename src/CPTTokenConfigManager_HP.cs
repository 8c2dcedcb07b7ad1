/*
 * Exposes a COM-visible token configuration manager with two entry points, Get and Set. Before
 * doing any work, each one reads the machine policy for allowed callers and, unless that value is
 * "AlwaysAllow", checks the calling process through CCaslValidate. The constructor loads the
 * machine policy and the logging folder, and both entry points depend on that state. Set parses
 * its input string as XML, can save a copy to the logging folder, and passes the one command it
 * supports to CXmlTCM_SetUserInput for validation and applying. Results go back through plResult
 * and pbstrError, and the uint return value stays 0 on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography;

using HpProtectTools.PTLog;
using HpProtectTools.PTCommon;
using HpProtectTools.PTPolicy;
using HpProtectTools.PTCommon.Xml;
using PTHostServices.PTCommon.NET.BIOS;

namespace BIOSDomain
{
    /// <summary>
    /// The fixed GuidAttribute gives the class a stable COM identity instead of one generated from
    /// the type.
    /// </summary>
    [Guid("F33E9E0C-2464-49c9-B4EC-E09E60BAFC00")]
    public class CPTTokenConfigManager_HP : IPTTokenConfigManager_HP
    {
        #region MemberVariables
        //logging vars
        private CPTLog m_log = CPTLog.GetLog();
        /// <summary>
        /// DoInit fills this by reference through CPTLog.SetLoggingLocation, and Set uses it as the
        /// folder for saved input documents.
        /// </summary>
        public string m_sLogPath = string.Empty;
        #endregion



        #region Construction
        /// <summary>
        /// Loaded in DoInit. Get and Set read the caller policy from it, and prop_bSaveXML reads
        /// the XML-saving switch from it.
        /// </summary>
        public CPTPolicy m_cPTPolicy;

        public CPTTokenConfigManager_HP()//Constructor
        {
            m_log.LogTraceInMessage(this.GetType().ToString(), "CTokenConfigManager_HP", "Started.");

            // DoInit throws ChpqException when the machine policy cannot be obtained, so
            // construction fails rather than leaving m_cPTPolicy null, and the closing trace is
            // not written.
            this.DoInit();

            m_log.LogTraceOutMessage(this.GetType().ToString(), "CTokenConfigManager_HP", "Completed");
        }

        private void DoInit()
        {
            //Create log to write to file
            CPTLog.SetLoggingLocation(ref m_sLogPath);

            m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.MachinePolicy);
            if (m_cPTPolicy == null)
                throw new ChpqException("Can't instantiate CPTPolicy");
        }

        /// <summary>
        /// True only when the policy is loaded and its BIsSavingXMLEnabled flag is set. Set checks
        /// it before writing input documents to disk.
        /// </summary>
        private bool prop_bSaveXML
        {
            get
            {
                //Assumes m_cPTPolicy will never be null, since it should have been set in the CTOR
                return (m_cPTPolicy != null) && (m_cPTPolicy.BIsSavingXMLEnabled);
            }
        }
        #endregion


        /// <summary>
        /// Always returns 0. plResult stays 0 for an accepted caller, because no command is handled
        /// here. It becomes EI_HP_MODULE_NOT_VERIFIED for a rejected caller and
        /// EI_COMMUNICATION_ERROR when anything throws. eCommand is used only in trace text, and
        /// ovarInput and ovarReserved are not read.
        /// </summary>
        public uint Get(enPTANCommand_HP eCommand, object ovarInput, out object ovarOutput, out int plResult, out string pbstrError, object ovarReserved, out object pvarReserved)
        {
            m_log.LogFormatTraceInMessage(this.GetType().ToString(), "Get", "Started with {0}", eCommand.ToString());

            uint uiRetCode = 0;
            ovarOutput = "";
            plResult = 0;
            pbstrError = "";
            pvarReserved = null;
          
            try
            {
                bool bCalledByHP = false;
                object oAllowOnlyHPSignedExes = new object();
                // If the policy yields null, the ToString call below throws and the catch reports
                // EI_COMMUNICATION_ERROR.
                m_cPTPolicy.Get(CPTPolicy.enWellKnownPolicies.AllowOnlyHPSignedExes.ToString(), out oAllowOnlyHPSignedExes);//which works out a registry key
                // Only the exact, case-sensitive string "AlwaysAllow" skips the signature check.
                // Any other value falls through to CCaslValidate.ValidateCallingProcess.
                if (oAllowOnlyHPSignedExes.ToString() == "AlwaysAllow") bCalledByHP = true;
                else bCalledByHP = CCaslValidate.ValidateCallingProcess();

                if (bCalledByHP)
                {
                    m_log.LogInformationMessage(this.GetType().ToString(), "Get", "No commands are supported in this version.");
                }
                else
                {
                    plResult = (int)ErrInfo.enErrorInfo.EI_HP_MODULE_NOT_VERIFIED;
                    pbstrError = "Calling process is not validly signed by IXVEVO.";
                    m_log.LogErrorMessage(this.GetType().ToString(), "Get", pbstrError);
                }

            }//Try
            catch (Exception e)
            {
                // Failures in the policy lookup, caller validation or logging all map to this one
                // code, and the exception message is kept in pbstrError.
                plResult = (int)ErrInfo.enErrorInfo.EI_COMMUNICATION_ERROR;//COMMUNICATION_ERROR
                pbstrError = "Exception occurred: " + e.Message;
                m_log.LogErrorMessage(this.GetType().ToString(), "Get", pbstrError);
            }//Catch

            m_log.LogTraceOutMessage(this.GetType().ToString(), "Get",
                "Completed eCommand: " + eCommand.ToString() +
                ". Return code: 0x" + uiRetCode.ToString("X") +
                ". plResult: 0x" + plResult.ToString("X") +
                ". pbstrError = '" + pbstrError + "'");

            return uiRetCode;
        }//Get


        /// <summary>
        /// Always returns 0 and reports through plResult and pbstrError. The input is cast and
        /// parsed before the caller check, so a non-string or malformed input ends in
        /// EI_COMMUNICATION_ERROR even for a caller that would later be rejected.
        /// </summary>
        public uint Set(enPTANCommand_HP eCommand,
            object ovarInput,
            out object ovarOutput,
            out int plResult,
            out string pbstrError,
            object varReserved,
            out object pvarReserved)
        {
            m_log.LogTraceInMessage(this.GetType().ToString(), "Set", "Started with " + eCommand.ToString());
            // Defaults
            uint uiRetCode = 0;
            pvarReserved = 0;
            // Unlike Get, plResult starts at EI_DEFAULT here. Every branch below replaces it.
            plResult = (int)ErrInfo.enErrorInfo.EI_DEFAULT;
            pbstrError = "";
            ovarOutput = string.Empty;

            try
            {
                string sInput = (string)ovarInput;

                // Make a XmlDocumment from the ovarInput string
                XmlDocument xmlDocInput = new XmlDocument();
                xmlDocInput.LoadXml(sInput);


                bool bCalledByHP = false;
                object oAllowOnlyHPSignedExes = new object();
                m_cPTPolicy.Get(CPTPolicy.enWellKnownPolicies.AllowOnlyHPSignedExes.ToString(), out oAllowOnlyHPSignedExes);//which works out a registry key
                if (oAllowOnlyHPSignedExes.ToString() == "AlwaysAllow") bCalledByHP = true;
                else bCalledByHP = CCaslValidate.ValidateCallingProcess();

                if (bCalledByHP)
                {


                    // When saving is enabled, the parsed input is written to the logging folder
                    // under a name taken from the root element. For example, folder L and root
                    // SetUser give L\BIOSDomainSetUser.xml. A failed save throws into the outer
                    // catch.
                    if (this.prop_bSaveXML) xmlDocInput.Save(m_sLogPath + "\\BIOSDomain" + xmlDocInput.DocumentElement.Name + ".xml");

                    // Only eTCM_SET_USER_TOKEN_CREDENTIALS is handled. Every other command gives
                    // EI_HP_INVALID_PARAM, with the command name in pbstrError.
                    switch (eCommand)
                    {
                        // Set user credentials in token object during enrollment or createuser
                        case enPTANCommand_HP.eTCM_SET_USER_TOKEN_CREDENTIALS:
                            CXmlTCM_SetUserInput xmlTCMSetUserInput = new CXmlTCM_SetUserInput(xmlDocInput);
                            if (xmlTCMSetUserInput != null)
                            {
                                try
                                {
                                    // Validation runs before SetUserInput, so an input that fails
                                    // it is never applied. plResult then becomes
                                    // EI_HP_INPUT_ERROR, with the validator's text as the error.
                                    if (xmlTCMSetUserInput.Validate())
                                    {
                                        m_log.LogFormatInformationMessage(this.GetType().ToString(), "Set", "ovarInput XML file is valid");
                                        // SetUserInput supplies plResult directly and may write
                                        // partial error text into pbstrError by reference. The
                                        // catch below keeps that text.
                                        plResult = xmlTCMSetUserInput.SetUserInput(ref pbstrError);
                                    }
                                    else
                                    {
                                        plResult = (int)ErrInfo.enErrorInfo.EI_HP_INPUT_ERROR;
                                        pbstrError = xmlTCMSetUserInput.ValidationError;
                                        m_log.LogFormatErrorMessage(this.GetType().ToString(), "Set", "ovarInput XML file is invalid: {0} ", pbstrError);
                                    }
                                }//Try
                                catch (ChpqXmlException e)
                                {
                                    // Existing text is kept and the exception message is appended,
                                    // so "A" plus message "B" gives "A. B". Other exception types
                                    // are not caught here and reach the outer catch.
                                    if (pbstrError == string.Empty)
                                        pbstrError = e.Message;
                                    else
                                        pbstrError = pbstrError + ". " + e.Message;
                                    plResult = (int)ErrInfo.enErrorInfo.EI_COMMUNICATION_ERROR;
                                    m_log.LogFormatErrorMessage(this.GetType().ToString(), "Set", "Error: {0}, '{1}'", plResult.ToString("X"), pbstrError);
                                }//Catch
                            }//if( CXmlTCM_SetUserInput != null )
                            else
                            {
                                plResult = (int)ErrInfo.enErrorInfo.EI_MEMORY_ALLOCATION_ERROR;
                                pbstrError = "Unable to instantiate CXmlTCM_SetUserInput object";
                                m_log.LogFormatErrorMessage(this.GetType().ToString(), "Set", "Error: {0}, '{1}'", plResult.ToString("X"), pbstrError);
                            }//else
                            break;
                        default:
                            //toss error messaage
                            plResult = (int)ErrInfo.enErrorInfo.EI_HP_INVALID_PARAM;
                            pbstrError = "Invalid command: " + eCommand.ToString();
                            m_log.LogErrorMessage(this.GetType().ToString(), "Set", pbstrError);
                            break;
                    }//switch

                }
                else
                {
                    plResult = (int)ErrInfo.enErrorInfo.EI_HP_MODULE_NOT_VERIFIED;
                    pbstrError = "Calling process is not validly signed by IXVEVO.";
                    m_log.LogErrorMessage(this.GetType().ToString(), "Set", pbstrError);
                }

            }//Try
            catch (Exception e)
            {
                plResult = (int)ErrInfo.enErrorInfo.EI_COMMUNICATION_ERROR;
                pbstrError = "Exception Occurred: " + e.Message;
                m_log.LogErrorMessage(this.GetType().ToString(), "Set", pbstrError);
            }
            m_log.LogTraceOutMessage(this.GetType().ToString(), "Set",
                "Completed eCommand: " + eCommand.ToString() +
                ". Return code: 0x" + uiRetCode.ToString("X") +
                ". plResult: 0x" + plResult.ToString("X") +
                ". pbstrError = '" + pbstrError + "'");

            return uiRetCode;
        }//Set
    }
}
