/*
 * Answers a host's request for the pre-boot authentication status as XML. Get first decides
 * whether the caller may be served: the DisableThirdPartyCheck policy set to AlwaysAllow passes it
 * outright, and otherwise CCaslValidate must accept the calling process. After that check, Get
 * accepts only eGET_AUTH_BOOT_STATUS. For that command it loads a template document from the
 * assembly resources, lets CXmlAUTH fill it through GetAuthStatus, and hands back the document's
 * outer XML, saving a copy in the log folder when the policy enables XML saving. The outcome
 * travels in plResult and pbstrError while the int return value stays 0 on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;

using HpProtectTools.PTPolicy;
using HpProtectTools.PTLog;
using HpProtectTools.PTCommon.Xml;
using PTHostServices.PTCommon.NET.BIOS;


namespace BIOSDomain
{
	/// <summary>
	/// The Guid gives this COM class its identity; CPTPlugin registers the same GUID string as a
	/// subkey whose default value is this DLL's path, so the two strings must change together.
	/// </summary>
	[ Guid("8955A428-2507-4b86-A9B9-E6911D8CEDBE")]
	public class CPTAuthentication_HP : IPTAuthentication_HP
	{
		private CPTLog m_log = CPTLog.GetLog();

		public CPTAuthentication_HP()
		{
			m_log.LogTraceInMessage( GetType().ToString(), "CPTAuthentication_HP", "Started." );
			m_log.LogTraceOutMessage( GetType().ToString(), "CPTAuthentication_HP", "Completed" );
		}
		#region Action Calls

		/// <summary>
		/// ovarInput is not read. plResult starts as PT_UNKNOWN, so a path that never sets it
		/// reports that value, and any exception in the body is turned into PT_EXCEPTION by the
		/// final catch instead of leaving the method.
		/// </summary>
		public int Get( enPTANCommand_HP eCommand, object ovarInput, out object oVarOutput, out int plResult, out string pbstrError)
		{
			m_log.LogTraceInMessage( GetType().ToString(), "Get", " Started with command:" + eCommand.ToString());

			int rc = 0;
			plResult = (int)enHS_RETURN_CODES.PT_UNKNOWN;
			pbstrError = "";
			oVarOutput = null;

			try
			{
				bool bValidCall = false;
				CPTPolicy cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.Default);
				{
					if (cPTPolicy == null)
					{
						throw new Exception("Can't instantiate CPTPolicy");
					}
				};

				object oDisable3rdPartyCheck = new object();
				// The out value replaces the placeholder object; a null result would make the
				// ToString below throw, which the outer catch reports as PT_EXCEPTION.
				cPTPolicy.Get(CPTPolicy.enWellKnownPolicies.DisableThirdPartyCheck.ToString(), out oDisable3rdPartyCheck);

				// Only the exact text AlwaysAllow skips caller validation; any other value,
				// including different casing, falls through to ValidateCallingProcess.
				if (oDisable3rdPartyCheck.ToString() == "AlwaysAllow")
				{
					bValidCall = true;
				}
				else
				{
					bValidCall = CCaslValidate.ValidateCallingProcess();
				}

				if (bValidCall)
				{
					if (eCommand == enPTANCommand_HP.eGET_AUTH_BOOT_STATUS)
					{
						m_log.LogInformationMessage( GetType().ToString(), "Get", eCommand.ToString() + " Received" );

						CXmlAUTH xmlAUTH = null;

						XmlDocument xmldocAuthStatus = new XmlDocument();
						// The resource supplies the template that CXmlAUTH fills; LoadXml throws
						// on malformed text, which ends in PT_EXCEPTION through the outer catch.
						string authStatus = BIOSDomain.Properties.Resources.HS_GetAuthStatusOutput;
						xmldocAuthStatus.LoadXml(authStatus);

                        bool isPreOSMultiFactorAuthSupported = true;

						if (isPreOSMultiFactorAuthSupported == false)
						{
                            plResult = 0;
							m_log.LogInformationMessage( GetType().ToString(), "Get", "GABSCheck flag not set.  Skipping BIOS call for GetAuthStatus." );
						}
						else
						{
							xmlAUTH = new CXmlAUTH(xmldocAuthStatus);
                    
							
							if (xmlAUTH != null)
							{
								// A nonzero status skips the output block below, leaving
								// oVarOutput null and pbstrError empty.
								plResult = xmlAUTH.GetAuthStatus();
							}
							else
							{
								plResult = (int)enHS_RETURN_CODES.PT_NULL_OBJECT;
								pbstrError = "Unable to instantiate CXmlAUTH object";
								m_log.LogFormatErrorMessage(this.GetType().ToString(), "Get", "Error: {0}, '{1}'", plResult.ToString("X"), pbstrError);
							}
						}
                    
						if(plResult == 0)
						{
							if(xmlAUTH != null)
							{
								m_log.LogInformationMessage(GetType().ToString(), "Get", "Get Auth Status Passed");
								oVarOutput = xmlAUTH.Document.OuterXml;

                                if (cPTPolicy.BIsSavingXMLEnabled)
                                {
                                    string sLogPath = String.Empty;
                                    // SetLoggingLocation fills sLogPath through the ref parameter;
                                    // the file name joins it with BIOSDomain and the root element
                                    // name, so a root named Status gives a file ending in
                                    // \BIOSDomainStatus.xml, overwritten on each call.
                                    CPTLog.SetLoggingLocation(ref sLogPath);

                                    xmlAUTH.Document.Save(sLogPath + @"\BIOSDomain" + xmlAUTH.Document.DocumentElement.Name + ".xml");
                                }
							}
							else
							{
								m_log.LogInformationMessage(GetType().ToString(), "Get", "CXmlAUTH not instantiated.  Returning default template XML.");
								oVarOutput = xmldocAuthStatus.OuterXml;

                                if (cPTPolicy.BIsSavingXMLEnabled)
                                {
                                    string sLogPath = String.Empty;
                                    CPTLog.SetLoggingLocation(ref sLogPath);

                                    xmldocAuthStatus.Save(sLogPath + @"\BIOSDomain" + xmldocAuthStatus.DocumentElement.Name + ".xml");
								}	
							}

                        
							plResult = 0;
						}
					}
					else
					{
						plResult = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
						pbstrError = "Invalid command: " + eCommand.ToString();
						m_log.LogErrorMessage( GetType().ToString(), "Get", pbstrError );
					}                    
				}
				else
				{
					// Reached when the caller fails the check; the command is never examined and
					// oVarOutput stays null.
					plResult = (int)enHS_RETURN_CODES.PT_ACCESS_DENIED;
					pbstrError = "Calling process is not validly signed by IXVEVO.";
					m_log.LogErrorMessage(GetType().ToString(), "Get", pbstrError);
				}
			}
			catch ( Exception e )
			{
				plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
				pbstrError = e.Message + " " + plResult.ToString("X");
				m_log.LogErrorMessage( GetType().ToString(), "Get", "Exception: " + pbstrError );
			}

			m_log.LogTraceOutMessage( GetType().ToString(), "Get", "Completed eCommand: " + eCommand.ToString() + " Return code: 0x" + rc.ToString( "X" ) + " plResult: 0x" + plResult.ToString( "X" ) + ". pbstrError = '" + pbstrError + "'" );
			return rc;
		}

		/// <summary>
		/// Acts on no command: every call reports status 0 with a null output and an empty error
		/// string.
		/// </summary>
		public int Set( enPTANCommand_HP eCommand, object ovarInput, out object ovarOutput, out int iResult, out string pbstrError )
		{
			int rc = 0;
			ovarOutput = null;
			iResult = 0;
			pbstrError = "";

			return rc;
		}
		#endregion Action Calls
	}
}
