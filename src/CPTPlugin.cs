/*
 * Registers and unregisters the BIOS domain with the host when the assembly goes through COM
 * registration. RegisterWithDPHost builds the installed DLL path from the ProgramFiles variable,
 * then creates four GUID-named subkeys under one HKLM key and sets each default value to that
 * path. The first failing step sets the status, and any failure becomes a ChpqException so
 * registration itself fails. UnRegisterWithDPHost resets BIOS state instead, deleting all BIOS
 * users and clearing the system policy, and logs failures without throwing.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using HpProtectTools.PTPolicy;
using HpProtectTools.PTLog;
using PTHostServices.PTCommon.NET.BIOS;
using HpProtectTools.PTCommon.Xml;

namespace BIOSDomain
{
	public class CPTPlugin
	{
        #region Variables
        
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE, so registration needs rights to write there.
        /// </summary>
        private const string m_sBaseBIOSKey = @"SOFTWARE\NorteNor\DPPT\Plugins\System\AuthenticationDomains\BIOS";
        private const string m_sBIOSDependencyKey = @"SOFTWARE\NorteNor\Dependency\IXVEVO BIOS";

        /// <summary>
        /// The DPM and Auth subkey names equal the Guid attributes of CPTDomainPolicyManager_HP and
        /// CPTAuthentication_HP, tying each registered entry to that COM class.
        /// </summary>
        private const string m_sDPMSubKey = "{B1BE251A-C666-47bb-9611-A3B99D5AB386}";
        private const string m_sDASubKey = "{28B5AA19-9F29-4ab7-907A-8E80F5174632}";
        private const string m_sAuthSubKey = "{8955A428-2507-4b86-A9B9-E6911D8CEDBE}";
        private const string m_sTCMSubKey = "{F33E9E0C-2464-49c9-B4EC-E09E60BAFC00}";

        private CPTLog m_log = CPTLog.GetLog();

        #endregion

        #region Constructors

        public CPTPlugin()
        {
        }
        #endregion


        #region COM Methods
        /// <summary>
        /// Runs during COM registration of the assembly; t is not read. The throw at the end is
        /// what reports a failure back to the registration step.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterWithDPHost(System.Type t)
		{
            CPTLog log = CPTLog.GetLog();
			enHS_RETURN_CODES hsRC = enHS_RETURN_CODES.PT_OK;
            log.LogTraceInMessage("BIOSDomain", "RegisterWithDPHost", "Started");

			try
			{
				// Get Program Files location from the Environment.
	            string sProgramFiles = String.Empty;
	            sProgramFiles = Environment.GetEnvironmentVariable("ProgramFiles");
	            log.LogFormatInformationMessage("BIOSDomain", "RegisterWithDPHost", "sProgramFiles = " + sProgramFiles);

	            // This check guards the index below, which would be -1 on an empty string. An
	            // unset variable gives null, which passes the check and throws on the index, so
	            // the catch records PT_EXCEPTION.
	            if (sProgramFiles != String.Empty)
				{
	                if (sProgramFiles[sProgramFiles.Length - 1] != '\\')
	                    sProgramFiles += '\\';
	                
	                // With ProgramFiles set to C:\Program Files, a backslash is added first and
	                // the fixed relative folder and BIOSDomain.dll follow it.
	                string sBIOSDomainDLLFullPath = sProgramFiles + @"IXVEVO\Pre-Boot Security for IXVEVO ProtectTools\BIOSDomain.dll";
	                log.LogFormatInformationMessage("BIOSDomain", "RegisterWithDPHost", "sBIOSDomainDLLFullPath = " + sBIOSDomainDLLFullPath);

					RegistryKey keyBase = null;
					// CreateSubKey opens the key when it already exists, so registering again
					// rewrites the values instead of failing.
					keyBase = Registry.LocalMachine.CreateSubKey(m_sBaseBIOSKey);
	                
	                if (keyBase != null)
					{
	                    foreach (string sSubKey in new string[] { m_sDPMSubKey, m_sDASubKey, m_sAuthSubKey, m_sTCMSubKey })
	                    {
	                        enHS_RETURN_CODES hsSubKeyRC = RegisterInterfaceWithDPHost(log, keyBase, sSubKey, sBIOSDomainDLLFullPath);
	                        // Keeps the first failure: once hsRC is not PT_OK later results are
	                        // ignored, though every subkey is still attempted.
	                        hsRC = (hsRC == enHS_RETURN_CODES.PT_OK) ? hsSubKeyRC : hsRC;
	                    }
	                    log.LogFormatInformationMessage("BIOSDomain", "RegisterWithDPHost", "Registering BIOS Domain Interfaces completed.");
	                }
	                else
	                {
	                    hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
						log.LogFormatErrorMessage("BIOSDomain", "RegisterWithDPHost", "Could not open/create reg key: " + m_sBaseBIOSKey);
	                }
					
				}
				else
				{
					hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
					log.LogFormatErrorMessage("BIOSDomain", "RegisterWithDPHost", "Received NULL value for 'Program Files' environment variable");
				}
			}
			catch ( Exception e )
			{
				hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
				log.LogErrorMessage("BIOSDomain", "RegisterWithDPHost", "Register Exception: " + e.Message);
			}

            log.LogTraceOutMessage("BIOSDomain", "RegisterWithDPHost", "Completed with " + hsRC.ToString());
			if (hsRC != enHS_RETURN_CODES.PT_OK)
			{
				throw new HpProtectTools.PTCommon.ChpqException("Registering BIOS Domain failed with " + hsRC.ToString());
			}
		}

		/// <summary>
		/// Catches its own exceptions and returns a code, so one failing subkey does not stop the
		/// loop; the empty value name sets the key's default value.
		/// </summary>
		private static enHS_RETURN_CODES RegisterInterfaceWithDPHost(CPTLog log, RegistryKey keyBase, string sSubKey, string sDefaultValueData)
		{
			enHS_RETURN_CODES hsRC = enHS_RETURN_CODES.PT_OK;
			try
			{
				RegistryKey keyBIOSDomain;
				keyBIOSDomain = keyBase.CreateSubKey(sSubKey);
				if (keyBIOSDomain != null)
				{
					keyBIOSDomain.SetValue(string.Empty, sDefaultValueData);
					hsRC = enHS_RETURN_CODES.PT_OK;
					log.LogFormatInformationMessage( "BIOSDomain", "RegisterInterfaceWithDPHost", "BIOS Domain interface '{0}' registered successfully.", sSubKey );
				}
				else
				{
					hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
					log.LogFormatErrorMessage( "BIOSDomain", "RegisterInterfaceWithDPHost", "Could not open/create reg key: {0}", sSubKey );
				}
			}
			catch ( Exception e )
			{
				hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
				log.LogErrorMessage( "BIOSDomain", "RegisterInterfaceWithDPHost", "Register Exception: " + e.Message ); 
			}

			return hsRC;		
		}

        /// <summary>
        /// Runs during COM unregistration; t is not read.
        /// </summary>
        [ComUnregisterFunction]
		public static void UnRegisterWithDPHost( System.Type t )
		{
            CPTLog log = CPTLog.GetLog();
			enHS_RETURN_CODES hsRC = enHS_RETURN_CODES.PT_OK;
            log.LogTraceInMessage("BIOSDomain", "UnRegisterWithDPHost", "Started");

			try
			{
                // restore default DeviceAccess and Ancillary policies
                CXmlDA_SetUserInput xmlDASetUserInput = new CXmlDA_SetUserInput();
                // Both clean-up calls run even when the first fails, and each nonzero code is
                // logged as eight hex digits.
                uint uMSBiosRC = xmlDASetUserInput.DeleteAllBIOSUsers();
				if (uMSBiosRC != 0)
				{
                    hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
					log.LogFormatErrorMessage("BIOSDomain", "UnRegisterWithDPHost", "Error from DeleteAllBIOSUsers: 0x{0:X8} ", uMSBiosRC);
                }
                
                CBiosWmi biosWmi = new CBiosWmi(log);
				uMSBiosRC = biosWmi.ClearSystemPolicy();
				if (uMSBiosRC != 0)
				{
                    hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
					log.LogFormatErrorMessage("BIOSDomain", "UnRegisterWithDPHost", "Error from ClearSystemPolicy: 0x{0:X8} ", uMSBiosRC);
				}
                
			    log.LogFormatInformationMessage("BIOSDomain", "UnregisterWithDPHost", "Unregistering BIOS Domain Interfaces completed.");
			}
			catch ( Exception e )
			{
				hsRC = enHS_RETURN_CODES.PT_EXCEPTION;
				string sPrompt = "UnRegister Exception: " + e.Message;
                log.LogErrorMessage( "BIOSDomain", "UnRegisterWithDPHost", sPrompt ); 
			}

            // Unlike registration, hsRC is only logged here and never thrown, so a failed clean-up
            // does not stop unregistration.
            log.LogTraceOutMessage("BIOSDomain", "UnRegisterWithDPHost", "Completed with " + hsRC.ToString());
		}
        #endregion COM Methods
    }
}
