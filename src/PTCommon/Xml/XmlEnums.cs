using System;

namespace HpProtectTools.PTCommon.Xml
{
    #region Element Names

    /// <summary>
    /// Element names of the plug-in documents (namespace schemas-hp-com.ProtectTools.PluginTemplate).
    /// </summary>
    public enum enNodes
    {
        ActivationCommand,
        ActivationState,
        Credential,
        DomainPolicy,
        MultiFactorRule,
        Name,
        NonHardware,
        PolicyType,
        PublicKeySize,
        SID,
        SpareKeyBlob,
        SSO,
        Status,
        SystemCapabilities,
        SystemPolicy,
        Token,
        TokenAuthStatus,
        TokenPolicy,
        TokenPolicyCollection,
        TokenSupport,
        Tokens,
        User,
        UserID,
        UserPolicy,
        UserSettings,
        Version
    }

    /// <summary>
    /// Element names of a user's data.
    /// </summary>
    public enum enUserNode
    {
        AuthPayload,
        Domain,
        FullName,
        Name,
        NonHardware,
        SID,
        User
    }

    #endregion

    #region Element Values

    public class TokenNameValue
    {
        public const string Password = "Password";
        public const string Fingerprint = "Fingerprint";
        public const string SmartCard = "SmartCard";
        public const string SpareKey = "SpareKey";
        public const string SpareKey_2_0 = "SpareKey 2.0";
    }

    public enum enTokenAuthStatusValue { Yes }

    public enum enActivationStateValue { Activated, Deactivated }

    public enum enMultiFactorRuleValue { Any, Two }

    public enum enStatusValue { Enabled, Disabled }

    /// <summary>
    /// Values of a policy command; any other value leaves the policy as it is.
    /// </summary>
    public enum enStatusValueToSet { Enabled, Disabled }

    public enum enSarmOverrideValue { Enabled, Disabled }

    public class CDomainValue
    {
        public enum enKnown { BIOS, OS, FVE, Domain1 }
    }

    #endregion

    #region User Management

    /// <summary>
    /// What the plug-in does to a BIOS user.
    /// </summary>
    public enum enManageUserActions
    {
        Add,
        AddUser,
        EditUser,
        UpdateToken,
        Delete,
        RemoveUser
    }

    /// <summary>
    /// User commands of the BIOS (the action byte of SetPTUserUUK).
    /// </summary>
    public enum enSetUserCommand : byte
    {
        AddNew = 1,
        ModifyExisting = 2,
        Delete = 3
    }

    /// <summary>
    /// BIOS return codes of the user commands.
    /// </summary>
    public enum PTBiosUserReasonCodes : uint
    {
        PT_BIOS_USER_EXISTS = 0x24,
        PT_BIOS_USER_NOT_EXISTS = 0x25,
        PT_BIOS_USE_STRUCT_FULL = 50
    }

    #endregion

    /// <summary>
    /// Exception thrown on a document that can't be read.
    /// </summary>
    public class ChpqXmlException : ChpqException
    {
        public ChpqXmlException(string sMessage)
            : base(sMessage)
        {
        }
    }
}
