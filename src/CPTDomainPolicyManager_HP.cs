/*
 * Serves the BIOS domain's policy manager requests, reading capabilities, reading all policies and
 * writing all policies, each exchanged as XML strings. Get and Set share one gate: the
 * DisableThirdPartyCheck policy set to AlwaysAllow passes the caller, and otherwise CCaslValidate
 * must accept the calling process before the method dispatches on the command. Capabilities come
 * from the host cache under BiosDomainCaps_OutputValue when a parseable copy exists, and a
 * one-time background thread then refreshes that cache after waiting out the first four minutes
 * since system start. Without a usable cached copy they are fetched synchronously and cached on
 * success. The boot-time anchor and the once-only flag are static, so all instances in the process
 * share them.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;
using System.Threading;

using HpProtectTools.PTPolicy;
using HpProtectTools.PTCommon.Xml;

namespace BIOSDomain
{
	/// <summary>
	/// This GUID equals m_sDPMSubKey in CPTPlugin, which registers it with this DLL's path.
	/// </summary>
	[ Guid("B1BE251A-C666-47bb-9611-A3B99D5AB386")]
	public class CPTDomainPolicyManager_HP : IPTDomainPolicyManager_HP
	{
		/// <summary>
		/// s_iCapsGot moves from this value to GOT_CAPS_ALREADY once per process, through
		/// Interlocked.CompareExchange in the parameterless GetCapabilities; nothing shown sets it
		/// back.
		/// </summary>
		private const int AINT_GOT_CAPS_YET = -1;
		private const int GOT_CAPS_ALREADY = 0;
		/// <summary>
		/// 240000 ms is four minutes after system start, the point the background capability
		/// refresh waits for.
		/// </summary>
		private const int MAX_WAIT_DURATION_AT_BOOT = 240000;

		private HpProtectTools.PTLog.CPTLog m_log = HpProtectTools.PTLog.CPTLog.GetLog();
		/// <summary>
		/// Filled by SetLoggingLocation in the constructor and used as the folder for XML saved by
		/// Set.
		/// </summary>
		public string m_sLogPath = String.Empty;

		private static int s_iCapsGot = AINT_GOT_CAPS_YET;
		/// <summary>
		/// Estimated moment the system started, set once by the static constructor and compared
		/// with DateTime.Now to size the background refresh's sleep.
		/// </summary>
		private static DateTime s_timeSinceStart;

		public CPTPolicy m_cPTPolicy;

		/// <summary>
		/// True only when a policy object exists and it enables XML saving; Set checks it before
		/// writing the incoming document to disk.
		/// </summary>
		private bool prop_bSaveXML
		{
			get
			{
				return m_cPTPolicy != null && m_cPTPolicy.BIsSavingXMLEnabled;
			}
		}

		#region Constructor

		/// <summary>
		/// TickCount is a signed int that turns negative after about 24.9 days of uptime, and the
		/// uint cast keeps it counting up to about 49.7 days before it wraps to zero; with 90000 ms
		/// of uptime the anchor lands 90 seconds before this constructor ran.
		/// </summary>
		static CPTDomainPolicyManager_HP()
		{
			// the system's start: Environment.TickCount counts the milliseconds since it
			s_timeSinceStart = DateTime.Now.AddMilliseconds(-(uint)Environment.TickCount);
		}

		/// <summary>
		/// Unlike Get and Set, the constructor lets a missing policy throw ChpqException, so every
		/// instance has m_cPTPolicy; the log path resolved here is reused by every Set call on the
		/// instance.
		/// </summary>
		public CPTDomainPolicyManager_HP()
		{
			m_log.LogTraceInMessage( GetType().ToString(), "CDomainPolicyManager_HP", "Started." );
			
			HpProtectTools.PTLog.CPTLog.SetLoggingLocation(ref m_sLogPath);

			m_cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.Default);
			if (m_cPTPolicy == null)
			{
				throw new HpProtectTools.PTCommon.ChpqException("Can't instantiate CPTPolicy");
			}

			m_log.LogTraceOutMessage( GetType().ToString(), "CDomainPolicyManager_HP", "Completed" );
		}

		#endregion Constructor

		#region Action Calls

		/// <summary>
		/// ovarInput and varReserved are not read; pvarReserved is always 0, and varOutput stays an
		/// empty string unless a command succeeds. Each command catches its own exceptions, and the
		/// outer catch covers the policy lookup and the caller check. The UInt32 return stays 0;
		/// the outcome is in plResult and pbstrError.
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
				bool bValidCall = false;
				CPTPolicy cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.Default);
				{
					if (cPTPolicy == null)
					{
						throw new Exception("Can't instantiate CPTPolicy");
					}
				};

				object oDisable3rdPartyCheck = new object();
				cPTPolicy.Get(CPTPolicy.enWellKnownPolicies.DisableThirdPartyCheck.ToString(), out oDisable3rdPartyCheck);

				// Same gate as Set: only the exact text AlwaysAllow bypasses
				// ValidateCallingProcess, and a null policy value throws into the outer catch.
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
                    switch (eCommand)
                    {
                        case enPTANCommand_HP.eDPM_GET_CAPABILITES:

                            try
                            {
                                XmlDocument xmldocReturnCapabilities = new XmlDocument();
                                string returnCapabilities = string.Empty;
                                bool bCachedCapabilities = false;

                                // CheckCache fills returnCapabilities by ref and a return of 0
                                // counts as a hit; a hit whose text fails to parse is logged and
                                // treated as a miss, so the capabilities are fetched again.
                                if (PTHostServices.PTCache.CheckCache("BiosDomainCaps_OutputValue", ref returnCapabilities) == 0)
                                {
                                    try
                                    {
                                        xmldocReturnCapabilities.LoadXml(returnCapabilities);
                                        bCachedCapabilities = true;
                                    }
                                    catch (Exception e)
                                    {
                                        this.m_log.LogInformationMessage(this.GetType().ToString(), "Get", "Exception retrieving cached capabilities: " + e.Message);
                                        bCachedCapabilities = false;
                                    }
                                }

                                if (bCachedCapabilities)
                                {
                                    m_log.LogInformationMessage(this.GetType().ToString(), "Get", "Data is cached");
                                    plResult = 0;
                                    pbstrError = string.Empty;
                                    varOutput = xmldocReturnCapabilities.OuterXml;

                                    // The caller gets the cached copy at once while a thread
                                    // started through CPTObject.StartThread runs the parameterless
                                    // GetCapabilities to refresh the cache; that method works only
                                    // on its first run in the process, so later hits start a
                                    // thread that just logs and exits.
                                    ThreadStart threadstart = new ThreadStart(this.GetCapabilities);
                                    if (threadstart != null)
                                    {
                                        HpProtectTools.PTCommon.CPTObject.StartThread(threadstart);
                                    }
                                }
                                else
                                {
                                    m_log.LogInformationMessage(this.GetType().ToString(), "Get", "Data is NOT cached");
                                    // On a miss the fetch runs on the calling thread, and a
                                    // successful fetch is also written to the cache so the next
                                    // request takes the cached path.
                                    CXmlDPMGetCapabilities dpmGetCapabilities = GetCapabilities(ref plResult, ref pbstrError);
                                    if ((xmldocReturnCapabilities != null) && (plResult == 0))
                                    {
                                        varOutput = dpmGetCapabilities.Document.OuterXml;
                                    }
                                }

                            }
                            catch (Exception e)
                            {
                                plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
                                pbstrError = "Exception occurred: " + e.Message;
                                this.m_log.LogErrorMessage(this.GetType().ToString(), "Get", pbstrError);
                            }
                            break;

                        case enPTANCommand_HP.eDPM_GET_ALL_POLICIES:
                            try
                            {
                                System.Xml.XmlDocument xmldocReturnAllPolicies = new XmlDocument();
                                // The document starts empty; GetAllPolicies fills it, and its
                                // result code decides whether the XML is returned.
                                CXmlDPMGetAllPolicies dpmGetAllPolicies = new CXmlDPMGetAllPolicies(xmldocReturnAllPolicies);
                                if (dpmGetAllPolicies != null)
                                {
                                    plResult = dpmGetAllPolicies.GetAllPolicies(ref pbstrError);
                                }
                                if ((xmldocReturnAllPolicies != null) && (plResult == 0))
                                {
                                    varOutput = dpmGetAllPolicies.Document.OuterXml;
                                }
                            }
                            catch (Exception e)
                            {
                                pbstrError = "Exception: " + e.Message;
                                plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
                                this.m_log.LogErrorMessage(this.GetType().ToString(), "Get", pbstrError);
                            }
                            break;

						// Any other command lands here, including eDPM_SET_ALL_POLICIES, which
						// only Set handles.
						default:
							pbstrError = "Unrecognized command: " + eCommand.ToString();
							plResult = (int)enHS_RETURN_CODES.PT_INVALID_COMMAND;
							m_log.LogErrorMessage( GetType().ToString(), "Get", pbstrError );
							break;
					}
				}
				else
				{
					plResult = (int)enHS_RETURN_CODES.PT_ACCESS_DENIED;
					pbstrError = "Calling process is not validly signed by IXVEVO.";
					m_log.LogErrorMessage(GetType().ToString(), "Get", pbstrError);
				}

			}
			catch ( Exception e )
			{
				plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
				pbstrError = "Exception occurred: " + e.Message;
				m_log.LogErrorMessage( GetType().ToString(), "Get", pbstrError );
			}

			m_log.LogTraceOutMessage( GetType().ToString(), "Get", "Completed eCommand: " + eCommand.ToString() + " Return code: 0x" + rc.ToString( "X" ) + " plResult: 0x" + plResult.ToString( "X" ) + ". pbstrError = '" + pbstrError + "'" );
			return rc;
		}

		/// <summary>
		/// Body of the background refresh. CompareExchange stores GOT_CAPS_ALREADY and returns the
		/// old value, so only the first caller sees AINT_GOT_CAPS_YET and proceeds, while later
		/// calls on any instance just log and return. Because the flag is set before the fetch, a
		/// failed fetch is not retried in this process.
		/// </summary>
		private void GetCapabilities()
		{	
			m_log.LogTraceInMessage( GetType().ToString(), "GetCapabilities_0", "Started" );

			int iMsToWait = 0;

			if (AINT_GOT_CAPS_YET == Interlocked.CompareExchange(ref s_iCapsGot, GOT_CAPS_ALREADY, AINT_GOT_CAPS_YET))
			{
				// Let's get the capabilities in the background
				TimeSpan tsSinceStart = DateTime.Now - s_timeSinceStart;
				// Waits out the rest of the first four minutes since start: at 60000 ms uptime the
				// wait is 240000 - 60000 = 180000 ms, and past four minutes the negative
				// difference becomes 0. A negative elapsed time, as after the clock moves back,
				// would exceed the maximum and is capped at 240000.
				if ((iMsToWait = MAX_WAIT_DURATION_AT_BOOT - (int) tsSinceStart.TotalMilliseconds) < 0) 
				{
					iMsToWait = 0;
				}
				else if ( iMsToWait > MAX_WAIT_DURATION_AT_BOOT )
				{
					iMsToWait = MAX_WAIT_DURATION_AT_BOOT;
				}

				System.Threading.Thread.Sleep(iMsToWait);

				System.Xml.XmlDocument xmldocReturnCapabilities = new System.Xml.XmlDocument();
				CXmlDPMGetCapabilities getCapabilities = new CXmlDPMGetCapabilities(xmldocReturnCapabilities);
				if (getCapabilities != null)
				{
					int plResult = 0;
					String pbstrError = String.Empty;
					// The result and error stay local and are discarded; the lasting effect is the
					// cache write the three-argument overload makes on success.
					GetCapabilities(ref plResult, ref pbstrError, ref getCapabilities);
				}
			}
			
			m_log.LogTraceOutMessage( GetType().ToString(), "GetCapabilities_0", "Ended" );
		}

		/// <summary>
		/// Synchronous path: builds an empty document, lets the three-argument overload fill and
		/// cache it, and returns the wrapper even when the fetch failed, so callers check plResult
		/// before reading its document.
		/// </summary>
		private CXmlDPMGetCapabilities GetCapabilities(ref int plResult, ref string pbstrError)
		{
			m_log.LogTraceInMessage( GetType().ToString(), "GetCapabilities", "Started" );

			System.Xml.XmlDocument xmldocReturnCapabilities = new System.Xml.XmlDocument();
			CXmlDPMGetCapabilities dpmGetCapabilities = new CXmlDPMGetCapabilities(xmldocReturnCapabilities);
			if (dpmGetCapabilities != null)
			{
				GetCapabilities(ref plResult, ref pbstrError, ref dpmGetCapabilities);
			}

			m_log.LogTraceOutMessage( GetType().ToString(), "GetCapabilities", "Ended" );
			return dpmGetCapabilities;
		}

		/// <summary>
		/// Shared by both paths. An exception from the fetch becomes Int32.MaxValue, a nonzero
		/// code, so nothing is cached and pbstrError keeps whatever it held. Only a result of 0
		/// writes the document's XML under the key that Get reads.
		/// </summary>
		private void GetCapabilities(ref int plResult, ref string pbstrError,
			ref CXmlDPMGetCapabilities dpm)
		{
			m_log.LogTraceInMessage( GetType().ToString(), "GetCapabilities_2", "Started" );
			try
			{
				plResult = dpm.GetCapabilities(ref pbstrError);
			}
			catch( Exception e )
			{
				plResult = Int32.MaxValue;
				m_log.LogErrorMessage( GetType().ToString(), "GetCapabilities_2", "Exception retrieving capabilities: " + e.Message );
			}

			if (plResult == 0)
			{
				// Cache the data
				m_log.LogInformationMessage( GetType().ToString(), "GetCapabilities_2", "Preparing to cache data");
				int iCacheReturn = PTHostServices.PTCache.SetCache(dpm.Document.OuterXml, "BiosDomainCaps_OutputValue");
				m_log.LogInformationMessage( GetType().ToString(), "GetCapabilities_2", "Cache data result: " + iCacheReturn);
			}

			m_log.LogTraceInMessage( GetType().ToString(), "GetCapabilities_2", "Ended" );
		}

		/// <summary>
		/// Only eDPM_SET_ALL_POLICIES is handled, and ovarInput must carry the policy XML as a
		/// string; the reserved input is not read, opvarReserved is always 0 and ovarOutput always
		/// null.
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
				bool bValidCall = false;
				CPTPolicy cPTPolicy = CPTPolicy.GetPolicy(CPTPolicy.enPolicyType.Default);
				{
					if (cPTPolicy == null)
					{
						throw new Exception("Can't instantiate CPTPolicy");
					}
				};

				object oDisable3rdPartyCheck = new object();
				cPTPolicy.Get(CPTPolicy.enWellKnownPolicies.DisableThirdPartyCheck.ToString(), out oDisable3rdPartyCheck);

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
                    switch (eCommand)
                    {
                        case enPTANCommand_HP.eDPM_SET_ALL_POLICIES:
                            try
                            {
                                m_log.LogInformationMessage(GetType().ToString(), "Set", "Processing Command: eDPM_SET_ALL_POLICIES");
                                System.Xml.XmlDocument xmldocSetAllPolicies = new System.Xml.XmlDocument();
                                // With no resolver, loading will not fetch external DTDs or
                                // entities named in the input text. A non-string ovarInput fails
                                // the cast and is reported as PT_EXCEPTION by the catch below.
                                xmldocSetAllPolicies.XmlResolver = null;
                                xmldocSetAllPolicies.LoadXml((string)ovarInput);
                                if (prop_bSaveXML)
                                {
                                    // Written before validation, so the saved file holds exactly
                                    // what the caller sent even when it is later rejected; the
                                    // name joins the log folder, BIOSDomain and the root element
                                    // name.
                                    xmldocSetAllPolicies.Save(m_sLogPath + @"\BIOSDomain" + xmldocSetAllPolicies.DocumentElement.Name + ".xml");
                                }
                                m_log.LogInformationMessage(GetType().ToString(), "Set", "XML Loaded");

                                CXmlDPMSetAllPolicies dpmSetAllPolicies = new CXmlDPMSetAllPolicies(xmldocSetAllPolicies);
                                if (dpmSetAllPolicies != null)
                                {
                                    m_log.LogInformationMessage(GetType().ToString(), "Set", "CXmlDPMSetAllPolicies instantiated");
                                    // Validation runs first so a malformed policy never reaches
                                    // SetSystemPolicy; on failure the ValidationError text is
                                    // appended to pbstrError.
                                    bool bIsXmlValid = dpmSetAllPolicies.Validate();
                                    if (bIsXmlValid)
                                    {
                                        m_log.LogInformationMessage(GetType().ToString(), "Set", "Calling xDPM.SetSystemPolicy");
                                        plResult = (int)dpmSetAllPolicies.SetSystemPolicy(ref pbstrError);
                                        if (plResult == 0)
                                        {
                                            m_log.LogInformationMessage(GetType().ToString(), "Set", "SetSystemPolicy Completed");
                                        }
                                        else
                                        {
                                            // Replaces any text SetSystemPolicy left in pbstrError
                                            // with the hex code, so a result of 26 reads Failed
                                            // with 1A.
                                            pbstrError = "DPM SetSystemPolicy Failed with " + plResult.ToString("X");
                                            m_log.LogErrorMessage(GetType().ToString(), "Set", pbstrError);
                                        }
                                    }
                                    else
                                    {
                                        plResult = (int)enHS_RETURN_CODES.PT_INVALID_XML;
                                        pbstrError = "Invalid XML" + dpmSetAllPolicies.ValidationError;
                                        m_log.LogErrorMessage(GetType().ToString(), "Set", pbstrError);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                plResult = (int)enHS_RETURN_CODES.PT_EXCEPTION;
                                pbstrError = "An Exception occurred: with Command eDPM_SET_ALL_POLICIES " + e.Message;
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
					m_log.LogErrorMessage(GetType().ToString(), "Get", pbstrError);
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

	}
}
