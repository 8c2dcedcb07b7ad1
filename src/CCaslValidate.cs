using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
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
        /// that matches the file as it is, whose certificate chains to a trusted root and names IXVEVO
        /// as its organisation or common name.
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

                // CreateFromSignedFile only extracts the embedded signer certificate. The subject,
                // digest and chain checks below decide validity.
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(asmEntry.Location));
                bool bSigner = false;
                foreach (string sPart in cert.Subject.Split(','))
                {
                    string sRDN = sPart.Trim();
                    // The match is exact. "O=" or "CN=" must equal m_sSigner with the same case
                    // and nothing appended.
                    if (sRDN == "O=" + m_sSigner || sRDN == "CN=" + m_sSigner)
                        bSigner = true;
                }
                // Chained with &&, so the file is hashed and the chain built only when the name
                // matches. An unsigned file or a malformed header throws, and the catch returns
                // false.
                bValid = bSigner && BSignatureMatchesFile(asmEntry.Location) && new X509Chain().Build(cert);
                log.LogFormatInformationMessage("CCaslValidate", "ValidateCallingProcess", "{0} signed by '{1}': {2}", asmEntry.Location, cert.Subject, bValid);
            }
            catch (Exception e)
            {
                log.LogErrorMessage("CCaslValidate", "ValidateCallingProcess", "Calling process is not signed: " + e.Message);
                bValid = false;
            }
            return bValid;
        }

        /// <summary>
        /// True when the signature in the file's certificate table is intact and the Authenticode digest it
        /// signs is the digest of the file now: all of it before the certificate table but the checksum and
        /// the certificate table entry.
        /// </summary>
        private static bool BSignatureMatchesFile(string sFile)
        {
            byte[] abyFile = File.ReadAllBytes(sFile);
            // The dword at 0x3C points at the "PE\0\0" signature. Skipping 4 signature bytes and
            // the 20-byte file header lands on the optional header.
            int iOptionalHeader = BitConverter.ToInt32(abyFile, 0x3C) + 24;
            // CheckSum sits 64 bytes into the optional header in both formats. For example,
            // e_lfanew 0x80 puts the optional header at 0x98, CheckSum at 0xD8 and, for PE32, the
            // certificate table entry at 0x118.
            int iCheckSum = iOptionalHeader + 64;
            // Magic 0x20B marks PE32+, whose data directories start 16 bytes later. The
            // certificate table is directory 4, at 128 or 144.
            int iCertificateTable = iOptionalHeader + ((BitConverter.ToUInt16(abyFile, iOptionalHeader) == 0x20B) ? 144 : 128);
            // This field is a file offset, not an RVA, so it indexes the file bytes directly.
            int iSignature = BitConverter.ToInt32(abyFile, iCertificateTable);

            // WIN_CERTIFICATE: length, revision and type, then the PKCS#7 SignedData
            byte[] abySignedData = new byte[BitConverter.ToInt32(abyFile, iSignature) - 8];
            // The 8 header bytes are skipped. A length of 0x1008, for example, leaves 0x1000 bytes
            // of SignedData.
            Array.Copy(abyFile, iSignature + 8, abySignedData, 0, abySignedData.Length);
            SignedCms cms = new SignedCms();
            cms.Decode(abySignedData);
            // true checks the signature only. The chain is built by ValidateCallingProcess.
            cms.CheckSignature(true);

            HashAlgorithm hash = HashAlgorithm.Create(cms.SignerInfos[0].DigestAlgorithm.FriendlyName);
            // Three ranges are hashed: up to CheckSum, from after CheckSum to the certificate
            // table entry, and from after that 8-byte entry up to the signature.
            hash.TransformBlock(abyFile, 0, iCheckSum, null, 0);
            hash.TransformBlock(abyFile, iCheckSum + 4, iCertificateTable - iCheckSum - 4, null, 0);
            hash.TransformFinalBlock(abyFile, iCertificateTable + 8, iSignature - iCertificateTable - 8);

            // the signed SpcIndirectDataContent ends with the digest
            byte[] abyContent = cms.ContentInfo.Content;
            byte[] abyDigest = hash.Hash;
            for (int i = 0; i < abyDigest.Length; i++)
            {
                // Only the last digest-length bytes of the signed content are compared.
                if (abyContent[abyContent.Length - abyDigest.Length + i] != abyDigest[i])
                    return false;
            }
            return true;
        }
    }
}
