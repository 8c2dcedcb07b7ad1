using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using HpProtectTools.PTLog;

namespace BIOSDomain
{
    /// <summary>
    /// Checks that the calling process is signed by the maker.
    /// </summary>
    public class CCaslValidate
    {
        private const string m_sSigner = "IXVEVO";

        /// <summary>
        /// True only when the entry assembly of the calling process carries an Authenticode signature
        /// whose certificate chains to a trusted root and names IXVEVO as its organisation or common name.
        /// </summary>
        public static bool ValidateCallingProcess()
        {
            CPTLog log = CPTLog.GetLog();
            bool bValid = false;
            try
            {
                Assembly asmEntry = Assembly.GetEntryAssembly();
                if (asmEntry == null || string.IsNullOrEmpty(asmEntry.Location))
                {
                    log.LogErrorMessage("CCaslValidate", "ValidateCallingProcess", "No entry assembly to check.");
                    return false;
                }

                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(asmEntry.Location));
                bool bSigner = false;
                foreach (string sPart in cert.Subject.Split(','))
                {
                    string sRDN = sPart.Trim();
                    if (sRDN == "O=" + m_sSigner || sRDN == "CN=" + m_sSigner)
                        bSigner = true;
                }
                bValid = bSigner && new X509Chain().Build(cert);
                log.LogFormatInformationMessage("CCaslValidate", "ValidateCallingProcess", "{0} signed by '{1}': {2}", asmEntry.Location, cert.Subject, bValid);
            }
            catch (Exception e)
            {
                log.LogErrorMessage("CCaslValidate", "ValidateCallingProcess", "Calling process is not signed: " + e.Message);
                bValid = false;
            }
            return bValid;
        }
    }
}
