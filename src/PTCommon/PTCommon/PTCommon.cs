using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace HpProtectTools.PTCommon
{
    /// <summary>
    /// Exception thrown by the ProtectTools modules.
    /// </summary>
    public class ChpqException : Exception
    {
        public ChpqException(string sMessage)
            : base(sMessage)
        {
        }
    }

    /// <summary>
    /// Helpers shared by the ProtectTools objects.
    /// </summary>
    public class CPTObject
    {
        /// <summary>
        /// Runs threadstart on a background thread, so that it doesn't keep the host alive.
        /// </summary>
        public static Thread StartThread(ThreadStart threadstart)
        {
            Thread thread = new Thread(threadstart);
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }
    }

    public class CPTConvert
    {
        /// <summary>
        /// Copies the characters of a SecureString; an empty array for null.
        /// </summary>
        public static char[] SecureStringToUnicodeCharArray(SecureString ssValue)
        {
            if (ssValue == null)
                return new char[0];

            char[] achValue = new char[ssValue.Length];
            IntPtr pValue = Marshal.SecureStringToGlobalAllocUnicode(ssValue);
            try
            {
                Marshal.Copy(pValue, achValue, 0, achValue.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pValue);
            }
            return achValue;
        }
    }

    /// <summary>
    /// A ProtectTools user: account name and full name.
    /// </summary>
    public class CPTUser
    {
        public SecureString Name { get; set; }
        public SecureString FullName { get; set; }
    }

    public class ErrInfo
    {
        public enum enErrorInfo
        {
            EI_SUCCESS = 0,
            EI_DEFAULT = 1,
            EI_HP_INVALID_PARAM = 2,            // enHS_RETURN_CODES.PT_INVALID_COMMAND
            EI_INVALID_ERROR = 3,
            EI_HP_XML_ERROR = 4,
            EI_HP_MODULE_NOT_VERIFIED = 5,      // enHS_RETURN_CODES.PT_PROCESS_NOT_HP_SIGNED
            EI_COMMUNICATION_ERROR = 6,
            EI_HP_INPUT_ERROR = 7,
            EI_MEMORY_ALLOCATION_ERROR = 8
        }
    }
}

// Namespaces that the plug-in's files import and use nothing from.
namespace HpProtectTools.PTUtil { }
namespace HpProtectTools.PTError { }
namespace HpProtectTools.PTCommon.ActiveXInput { }
namespace HpProtectTools.PTCommon.ActiveXOutput { }
namespace HpProtectTools.PTCommon.PTTokenCMExceptions { }
namespace HpProtectTools.PTServiceSupport.Xml { }
namespace HpProtectTools.PTCommon.Native { }
