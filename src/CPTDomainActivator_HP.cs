/*
 * Implements the domain activator interface. Get handles only eDA_GET_ALL_INFO, and Set handles
 * only eDA_ACTIVATE_DOMAIN and eDA_SET_USER. Both methods first call IsValidCall, which lets the
 * call through when the DisableThirdPartyCheck policy is AlwaysAllow, or otherwise when
 * CCaslValidate accepts the calling process's signature. Inputs arrive as XML strings parsed by
 * LoadInput, and outputs leave as XML strings. The outcome travels in plResult and pbstrError,
 * while the return value rc stays 0 on every path; exceptions are caught once per command and once
 * around the whole call.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security.Principal;

using HpProtectTools.PTPolicy;
using HpProtectTools.PTCommon.Xml;

namespace BIOSDomain
{
	/// <summary>
	/// The Guid attribute gives the class a fixed COM class id, so the id does not change between
	/// builds.
	/// </summary>
	[ Guid("28B5AA19-9F29-4ab7-907A-8E80F5174632")]
	public class CPTDomainActivator_HP : IPTDomainActivator_HP
	{
		private HpProtectTools.PTLog.CPTLog m_log = HpProtectTools.PTLog.CPTLog.GetLog();

		#region Constructor

		public CPTDomainActivator_HP()
		{
			m_log.LogTraceInMessage( GetType().ToString(), "CPTDomainActivator_HP", "Started." );
			m_log.LogTraceOutMessage( GetType().ToString(), "CPTDomainActivator_HP", "Completed" );
		}

		#endregion Constructor

		#region Action Calls

		/// <summary>
		/// Returns rc = 0 whatever happens. A caller must read plResult, which stays PT_UNKNOWN
		/// until a command or an error handler sets it, and is 0 when GetAllInfo succeeds.
		/// </summary>
		public UInt32 Get( enPTANCommand_HP eCommand, object ovarInput, out object varOutput, out int plResult, out string pbstrError, object varReserved, out object pvarReserved )
		{
			m_log.LogTraceInMessage( GetType().ToString(), "Get", "Started with " + eCommand.ToString() );

			UInt32 rc = 0;
			varOutput = "";
			pvarReserved = 0;
			plResult = (int)enHS_RETURN_CODES.PT_UNKNOWN;
			pbstrError = "";

			try
			{
				if (IsValidCall())
				{
					switch (eCommand)
					{
						case enPTANCommand_HP.eDA_GET_ALL_INFO:
							try
							{
								// True only when the current Windows identity is in the
								// Administrators role. Under UAC, a token that has not been
								// elevated reports false even for an administrator account.
								bool bIsProcessElevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
								CXmlDA_GetAllInfoOutput daGetAllInfo = new CXmlDA_GetAllInfoOutput(new XmlDocument());
								plResult = daGetAllInfo.GetAllInfo(bIsProcessElevated);
								// The document is copied out only on success. On any other result
								// varOutput keeps the empty string set at the start.
								if (plResult == 0)
								{
									varOutput = daGetAllInfo.Document.OuterXml;
								}
							}
							catch (Exception e)
							{
								// This inner catch names the failing command's stage in the log.
								// Exceptions thrown before the switch, such as those from
								// IsValidCall, reach the outer catch instead.
								plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
								pbstrError = "Exception occurred: " + e.Message;
								m_log.LogErrorMessage(GetType().ToString(), "Get", pbstrError);
							}
							break;

						default:
							pbstrError = "Unrecognized command: " + eCommand.ToString();
							plResult = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
							m_log.LogErrorMessage( GetType().ToString(), "Get", pbstrError );
							break;
					}
				}
				else
				{
					// A rejected caller gets PT_ACCESS_DENIED and no command runs, so varOutput
					// stays empty.
					plResult = (int)enHS_RETURN_CODES.PT_ACCESS_DENIED;
					pbstrError = "Calling process is not validly signed by IXVEVO.";
					m_log.LogErrorMessage(GetType().ToString(), "Get", pbstrError);
				}
			}
			catch ( Exception e )
			{
				// The outer catch receives exceptions from IsValidCall, for example when no policy
				// object is available, and reports them as PT_EXCEPTION.
				plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
				pbstrError = "Exception occurred: " + e.Message;
				m_log.LogErrorMessage( GetType().ToString(), "Get", pbstrError );
			}

			m_log.LogTraceOutMessage( GetType().ToString(), "Get", "Completed eCommand: " + eCommand.ToString() + " Return code: 0x" + rc.ToString( "X" ) + " plResult: 0x" + plResult.ToString( "X" ) + ". pbstrError = '" + pbstrError + "'" );
			return rc;
		}

		/// <summary>
		/// Like Get, this returns rc = 0 on every path and reports the outcome in plResult.
		/// ovarOutput stays null except for eDA_ACTIVATE_DOMAIN.
		/// </summary>
		public UInt32 Set( enPTANCommand_HP eCommand, object ovarInput, out object ovarOutput, out int plResult, out string pbstrError, object ovarReserved, out object opvarReserved )
		{
			m_log.LogTraceInMessage( GetType().ToString(), "Set", "Started with " + eCommand.ToString() );

			UInt32 rc = 0;
			plResult = (int)enHS_RETURN_CODES.PT_UNKNOWN;
			pbstrError = "";
			opvarReserved = 0;
			ovarOutput = null;

			try
			{
				if (IsValidCall())
				{
					switch (eCommand)
					{
						case enPTANCommand_HP.eDA_ACTIVATE_DOMAIN:
							try
							{
								m_log.LogInformationMessage(GetType().ToString(), "Set", "Processing Command: eDA_ACTIVATE_DOMAIN");
								CXmlDA_ActivateDomain daActivateDomain = new CXmlDA_ActivateDomain(LoadInput(ovarInput));
								XmlDocument xmldocOutput = new XmlDocument();
								// The output starts from the DA_ActivateDomainOutput resource
								// template. ActivateDomain fills it through the ref parameter and
								// may also write pbstrError.
								xmldocOutput.LoadXml(BIOSDomain.Properties.Resources.DA_ActivateDomainOutput);
								plResult = daActivateDomain.ActivateDomain(ref xmldocOutput, ref pbstrError);
								// Unlike Get, the output is copied whatever plResult
								// ActivateDomain returned, so a failed activation still returns
								// the partly filled template.
								ovarOutput = xmldocOutput.OuterXml;
							}
							catch (Exception e)
							{
								plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
								pbstrError = "An Exception occurred: with Command eDA_ACTIVATE_DOMAIN " + e.Message;
								m_log.LogErrorMessage(GetType().ToString(), "Set", pbstrError);
							}
							break;

						case enPTANCommand_HP.eDA_SET_USER:
							try
							{
								m_log.LogInformationMessage(GetType().ToString(), "Set", "Processing Command: eDA_SET_USER");
								CXmlDA_SetUserInput daSetUserInput = new CXmlDA_SetUserInput(LoadInput(ovarInput));
								// eDA_SET_USER produces no output document; only plResult and
								// pbstrError carry its result.
								plResult = daSetUserInput.SetUserInput(ref pbstrError);
							}
							catch (Exception e)
							{
								plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
								pbstrError = "An Exception occurred: with Command eDA_SET_USER " + e.Message;
								m_log.LogErrorMessage(GetType().ToString(), "Set", pbstrError);
							}
							break;

						default:
							plResult = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
							pbstrError = "Unrecognized command: " + eCommand.ToString();
							m_log.LogErrorMessage(GetType().ToString(), "Set", pbstrError);
							break;
					}
				}
				else
				{
					plResult = (int)enHS_RETURN_CODES.PT_ACCESS_DENIED;
					pbstrError = "Calling process is not validly signed by IXVEVO.";
					m_log.LogErrorMessage(GetType().ToString(), "Set", pbstrError);
				}
			}
			catch ( Exception e )
			{
				plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
				pbstrError = "An Exception occurred: " + e.Message;
				m_log.LogErrorMessage( GetType().ToString(), "Set", pbstrError );
			}

			m_log.LogTraceOutMessage( GetType().ToString(), "Set", "Completed eCommand: " + eCommand.ToString() + ". Return code: 0x" + rc.ToString( "X" ) + ". plResult: 0x" + plResult.ToString( "X" ) + ". pbstrError = '" + pbstrError + "'" );
			return rc;
		}
		#endregion Action Calls

		#region Private Helpers

		/// <summary>
		/// The policy DisableThirdPartyCheck = AlwaysAllow lets any caller in; otherwise the caller must be signed by IXVEVO.
		/// </summary>
		private bool IsValidCall()
		{
			// The exception thrown here is not caught in this method. It reaches the outer catch
			// of Get or Set and becomes PT_EXCEPTION.
			CPTPolicy cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.Default);
			if (cPTPolicy == null)
			{
				throw new Exception("Can't instantiate CPTPolicy");
			}

			// The placeholder object is replaced by the out argument of Get. In CPTPolicy, Get
			// gives an empty string when the value is unset or unreadable, so an unset policy
			// compares unequal and falls through to the signature check.
			object oDisable3rdPartyCheck = new object();
			cPTPolicy.Get(CPTPolicy.enWellKnownPolicies.DisableThirdPartyCheck.ToString(), out oDisable3rdPartyCheck);
			// The comparison is exact and case-sensitive: only the text AlwaysAllow skips the
			// signature check, while a value such as alwaysallow does not.
			if (oDisable3rdPartyCheck.ToString() == "AlwaysAllow")
			{
				return true;
			}
			return CCaslValidate.ValidateCallingProcess();
		}

		private XmlDocument LoadInput(object ovarInput)
		{
			XmlDocument xmldocInput = new XmlDocument();
			// With no resolver, DTDs and external entities referenced by the input are not fetched
			// while loading.
			xmldocInput.XmlResolver = null;
			// A non-string input throws InvalidCastException, and malformed XML throws
			// XmlException. The calling command's catch turns either one into PT_EXCEPTION.
			xmldocInput.LoadXml((string)ovarInput);
			m_log.LogInformationMessage(GetType().ToString(), "LoadInput", "XML Loaded");
			return xmldocInput;
		}

		#endregion Private Helpers
	}
}
