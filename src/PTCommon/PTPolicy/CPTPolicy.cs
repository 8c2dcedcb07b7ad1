using System;
using Microsoft.Win32;

using HpProtectTools.PTLog;

namespace HpProtectTools.PTPolicy
{
    /// <summary>
    /// ProtectTools policy: the named values of the machine policy key HKLM\SOFTWARE\NorteNor\DPPT\Policy.
    /// Every policy type reads the same key.
    /// </summary>
    public class CPTPolicy
    {
        #region Constants

        public const string m_sPolicyKey = @"SOFTWARE\NorteNor\DPPT\Policy";
        private const string m_sSaveXMLValue = "SaveXML";
        private const string m_sPublicKeyLengthValue = "PublicKeyLength";

        public enum enPolicyType
        {
            Default,
            MachinePolicy,
            eClientPolicy,
            PT,
            DPM,
            PT2007
        }

        public enum enWellKnownPolicies
        {
            DisableThirdPartyCheck,
            AllowOnlyHPSignedExes
        }

        #endregion

        #region Variables

        private CPTLog m_log;
        private enPolicyType m_ePolicyType;

        #endregion

        #region Construction

        private CPTPolicy(enPolicyType ePolicyType, CPTLog log)
        {
            m_ePolicyType = ePolicyType;
            m_log = log;
        }

        public static CPTPolicy GetPolicy(enPolicyType ePolicyType)
        {
            return GetPolicy(ePolicyType, CPTLog.GetLog());
        }

        public static CPTPolicy GetPolicy(enPolicyType ePolicyType, CPTLog log)
        {
            return new CPTPolicy(ePolicyType, log);
        }

        #endregion

        #region Policy Values

        /// <summary>
        /// Reads the policy value sName; a value that is not set reads as an empty string.
        /// </summary>
        public void Get(string sName, out object oValue)
        {
            oValue = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_sPolicyKey))
                {
                    object o = (key == null) ? null : key.GetValue(sName);
                    if (o != null)
                        oValue = o;
                }
            }
            catch (Exception e)
            {
                m_log.LogErrorMessage(GetType().ToString(), "Get", "Unable to read policy '" + sName + "': " + e.Message);
            }
            m_log.LogFormatInformationMessage(GetType().ToString(), "Get", "{0} policy '{1}' = '{2}'", m_ePolicyType, sName, oValue);
        }

        /// <summary>
        /// True when the SaveXML policy is 1: the XML documents and BIOS data are then saved in the logging location.
        /// </summary>
        public bool BIsSavingXMLEnabled
        {
            get
            {
                object o;
                Get(m_sSaveXMLValue, out o);
                return o.ToString() == "1";
            }
        }

        /// <summary>
        /// Public key length that the BIOS supports, kept in the policy for the other ProtectTools modules.
        /// </summary>
        public int PublicKeyLength
        {
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(m_sPolicyKey))
                    {
                        key.SetValue(m_sPublicKeyLengthValue, value, RegistryValueKind.DWord);
                    }
                }
                catch (Exception e)
                {
                    m_log.LogErrorMessage(GetType().ToString(), "PublicKeyLength", "Unable to write policy: " + e.Message);
                }
            }
        }

        #endregion
    }
}
