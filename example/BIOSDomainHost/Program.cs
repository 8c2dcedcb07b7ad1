// Example host: plays the ProtectTools host's part for one call of the BIOSDomain plug-in.
using System;
using System.IO;

using BIOSDomain;

namespace BIOSDomainHost
{
    public class Program
    {
        private const string m_sUsage =
            "usage: BIOSDomainHost <auth|dpm|tcm|da> <get|set> <enPTANCommand_HP name> [input.xml]\n" +
            "       BIOSDomainHost register | unregister\n" +
            "       BIOSDomainHost bitmap \"<text>\" <file.bmp>";

        /// <summary>
        /// Exit codes: 0 after register, unregister, a written bitmap, or any completed plug-in
        /// call; 1 when registration fails or no bitmap is produced; 2 on a usage error. A failing
        /// Get or Set still exits 0, and its outcome is only printed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "register")
            {
                // Registration errors are caught and reported as exit code 1 rather than ending
                // the program with an exception.
                try
                {
                    CPTPlugin.RegisterWithDPHost(typeof(CPTPlugin));
                }
                catch (Exception e)
                {
                    Console.WriteLine("not registered: {0}", e.Message);
                    return 1;
                }
                Console.WriteLine("registered");
                return 0;
            }
            if (args.Length == 1 && args[0] == "unregister")
            {
                CPTPlugin.UnRegisterWithDPHost(typeof(CPTPlugin));
                Console.WriteLine("unregistered");
                return 0;
            }
            // Here args[1] is the text to render and args[2] is the output path. The converter's
            // null result is reported as exit code 1 and no file is written.
            if (args.Length == 3 && args[0] == "bitmap")
            {
                byte[] abyBitmap = CTextToBitmap.ConvertTextToBitmapArray(args[1]);
                if (abyBitmap == null)
                {
                    Console.WriteLine("no bitmap");
                    return 1;
                }
                File.WriteAllBytes(args[2], abyBitmap);
                Console.WriteLine("{0}: {1} bytes", args[2], abyBitmap.Length);
                return 0;
            }
            // This accepts three or four arguments with get or set as the verb. The interface name
            // in args[0] is not checked here; it is only rejected by the default case of the
            // switch below.
            if (args.Length < 3 || args.Length > 4 || (args[1] != "get" && args[1] != "set"))
            {
                Console.Error.WriteLine(m_sUsage);
                return 2;
            }

            // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not
            // defined. Nothing here catches that exception.
            enPTANCommand_HP eCommand = (enPTANCommand_HP)Enum.Parse(typeof(enPTANCommand_HP), args[2]);
            // The fourth argument is a file whose whole text is passed as a string. Without it the
            // input is null, which the plug-in's XML-reading commands cannot parse.
            object ovarInput = (args.Length == 4) ? File.ReadAllText(args[3]) : null;
            bool bGet = args[1] == "get";
            object varOutput, pvarReserved;
            int plResult;
            string pbstrError;
            long lRC;

            switch (args[0])
            {
                case "auth":
                    IPTAuthentication_HP auth = new CPTAuthentication_HP();
                    lRC = bGet ? auth.Get(eCommand, ovarInput, out varOutput, out plResult, out pbstrError)
                               : auth.Set(eCommand, ovarInput, out varOutput, out plResult, out pbstrError);
                    break;
                case "dpm":
                    IPTDomainPolicyManager_HP dpm = new CPTDomainPolicyManager_HP();
                    // The last two arguments are the reserved pair: null is passed in, and
                    // pvarReserved is never read afterwards. The auth interface's calls take no
                    // reserved pair.
                    lRC = bGet ? dpm.Get(eCommand, ovarInput, out varOutput, out plResult, out pbstrError, null, out pvarReserved)
                               : dpm.Set(eCommand, ovarInput, out varOutput, out plResult, out pbstrError, null, out pvarReserved);
                    break;
                case "tcm":
                    IPTTokenConfigManager_HP tcm = new CPTTokenConfigManager_HP();
                    lRC = bGet ? tcm.Get(eCommand, ovarInput, out varOutput, out plResult, out pbstrError, null, out pvarReserved)
                               : tcm.Set(eCommand, ovarInput, out varOutput, out plResult, out pbstrError, null, out pvarReserved);
                    break;
                case "da":
                    IPTDomainActivator_HP da = new CPTDomainActivator_HP();
                    lRC = bGet ? da.Get(eCommand, ovarInput, out varOutput, out plResult, out pbstrError, null, out pvarReserved)
                               : da.Set(eCommand, ovarInput, out varOutput, out plResult, out pbstrError, null, out pvarReserved);
                    break;
                default:
                    Console.Error.WriteLine(m_sUsage);
                    return 2;
            }

            // The return code and plResult are printed separately because the plug-in can return 0
            // while plResult carries the actual error.
            Console.WriteLine("return code: {0}", lRC);
            Console.WriteLine("plResult: 0x{0:X}", plResult);
            Console.WriteLine("pbstrError: {0}", pbstrError);
            Console.WriteLine("varOutput: {0}", varOutput);
            return 0;
        }
    }
}
