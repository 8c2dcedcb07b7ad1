using System;
using System.Xml;

namespace HpProtectTools.PTCommon.Xml
{
    // One class a document of the BIOS domain; the schema declares each document's root.

    /// <summary>HS_GetAuthStatusOutput: the user and tokens of the pre-boot authentication.</summary>
    public class CHS_GetAuthStatusOutput : CXmlBaseForBIOSDomain
    {
        public CHS_GetAuthStatusOutput() { }
        public CHS_GetAuthStatusOutput(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>DPM_GetCapabilitiesOutput: the tokens and public key size that the BIOS supports.</summary>
    public class CDPM_GetCapabilitiesOutput : CXmlBaseForBIOSDomain
    {
        public CDPM_GetCapabilitiesOutput() { }
        public CDPM_GetCapabilitiesOutput(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>DPM_GetAllPoliciesOutput: SpareKey, one-step logon and per-user token policies.</summary>
    public class CDPM_GetAllPoliciesOutput : CXmlBaseForBIOSDomain
    {
        public CDPM_GetAllPoliciesOutput() { }
        public CDPM_GetAllPoliciesOutput(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>DPM_SetAllPoliciesInput: the policies to write.</summary>
    public class CDPM_SetAllPoliciesInput : CXmlBaseForBIOSDomain
    {
        public CDPM_SetAllPoliciesInput() { }
        public CDPM_SetAllPoliciesInput(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>TCM_SetUserInput: users whose token credentials are set.</summary>
    public class CTCM_SetUserInput : CXmlBaseForBIOSDomain
    {
        public CTCM_SetUserInput() { }
        public CTCM_SetUserInput(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>DA_ActivateDomain: activates or deactivates the BIOS domain.</summary>
    public class CDA_ActivateDomain : CXmlBaseForBIOSDomain
    {
        public CDA_ActivateDomain() { }
        public CDA_ActivateDomain(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>DA_SetUserInput: adds, edits or removes users.</summary>
    public class CDA_SetUserInput : CXmlBaseForBIOSDomain
    {
        public CDA_SetUserInput() { }
        public CDA_SetUserInput(XmlDocument xDoc) : base(xDoc) { }
    }

    /// <summary>DA_GetAllInfoOutput: activation state of the domain and its users.</summary>
    public class CDA_GetAllInfoOutput : CXmlBaseForBIOSDomain
    {
        public CDA_GetAllInfoOutput() { }
        public CDA_GetAllInfoOutput(XmlDocument xDoc) : base(xDoc) { }

        /// <summary>
        /// Appends a User with its SID, account name, domain and full name to UserPolicy.
        /// </summary>
        public void AddUserToUserPolicy(string sNTDomain, string sUserName, string sSID, string sFullName)
        {
            XmlNode xnUserPolicy = m_xDoc.SelectSingleNode("//" + pt(enNodes.UserPolicy.ToString()), NSMgr);
            if (xnUserPolicy == null)
            {
                m_log.LogErrorMessage(GetType().ToString(), "AddUserToUserPolicy", "Could not find //UserPolicy node.");
                return;
            }

            XmlNode xnUserID = m_xDoc.CreateElement(enNodes.UserID.ToString(), m_sNamespace);
            AppendElement(xnUserID, enUserNode.SID.ToString(), sSID);
            AppendElement(xnUserID, enUserNode.Name.ToString(), sUserName);
            AppendElement(xnUserID, enUserNode.Domain.ToString(), sNTDomain);
            AppendElement(xnUserID, enUserNode.FullName.ToString(), sFullName);
            XmlNode xnUser = m_xDoc.CreateElement(enNodes.User.ToString(), m_sNamespace);
            xnUser.AppendChild(xnUserID);
            xnUserPolicy.AppendChild(xnUser);
            m_log.LogFormatInformationMessage(GetType().ToString(), "AddUserToUserPolicy", "User {0}\\{1} added", sNTDomain, sUserName);
        }

        private void AppendElement(XmlNode xnParent, string sName, string sValue)
        {
            XmlNode xn = m_xDoc.CreateElement(sName, m_sNamespace);
            xn.InnerText = sValue ?? string.Empty;
            xnParent.AppendChild(xn);
        }
    }
}
