/*
 * Checks CCaslValidate.ValidateCallingProcess from a separate process. A small program is compiled
 * against a copy of the assembly, signed with a throwaway self-signed certificate, and run twice:
 * once as signed and once with one byte changed. Every tool runs in one temporary directory whose
 * config folder serves as that process's certificate store, so the trust added by certmgr reaches
 * only these runs. The directory is deleted in the finally block, even when a step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace BIOSDomain.Tests
{
    /// <summary>
    /// The caller check, run by a caller of its own: compiled with mcs, signed by osslsigncode with a certificate
    /// whose root only that caller's own certificate store (XDG_CONFIG_HOME) trusts.
    /// </summary>
    public class CallerSignatureTests
    {
        private const string CallerSource =
            "class Caller { static void Main() { System.Console.Write(BIOSDomain.CCaslValidate.ValidateCallingProcess() ? \"caller accepted\" : \"caller refused\"); } }";

        /// <summary>
        /// Reads all output before waiting, so a full pipe cannot stall the child; a non-zero exit
        /// fails the test with the command and its output as the message.
        /// </summary>
        private static string Run(string sDir, string sFile, string sArguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sFile, sArguments);
            psi.WorkingDirectory = sDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // Points the user configuration folder of every started tool at the test directory, so
            // the certificate store that certmgr writes and the one the signed caller is checked
            // against are the same private one.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(sDir, "config");
            using (Process process = Process.Start(psi))
            {
                string sOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, sFile + " " + sArguments + ": " + sOutput);
                return sOutput;
            }
        }

        [Fact]
        public void ACallerSignedByTheMakerIsAcceptedButNotOnceItIsChanged()
        {
            // A fresh GUID in the "N" format, 32 hex digits with no hyphens, keeps parallel or
            // repeated runs from sharing a folder or a trust store.
            string sDir = Path.Combine(Path.GetTempPath(), "BIOSDomain.Caller." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            try
            {
                // The caller is compiled with -r against this copy, and mono then resolves the
                // assembly from the same folder when it runs the caller.
                File.Copy(typeof(CCaslValidate).Assembly.Location, Path.Combine(sDir, "BIOSDomain.dll"));
                File.WriteAllText(Path.Combine(sDir, "caller.cs"), CallerSource);
                Run(sDir, "mcs", "-r:BIOSDomain.dll -out:caller.exe caller.cs");
                // -nodes leaves the key without a passphrase, so osslsigncode can use it without a
                // prompt; -days 1 keeps the certificate valid only briefly.
                Run(sDir, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /O=IXVEVO/CN=IXVEVO");
                Run(sDir, "openssl", "x509 -in cert.pem -outform der -out cert.cer");
                // certmgr is given the DER form made in the step above; adding it to Trust is what
                // lets the signature on signed.exe be accepted.
                Run(sDir, "certmgr", "-add -c Trust cert.cer");
                Run(sDir, "osslsigncode", "sign -certs cert.pem -key key.pem -in caller.exe -out signed.exe");
                Assert.Equal("caller accepted", Run(sDir, "mono", "signed.exe"));

                // the same signature on a caller whose text was changed after signing
                byte[] abyCaller = File.ReadAllBytes(Path.Combine(sDir, "signed.exe"));
                Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
                // Latin-1 maps each byte to exactly one char, so the index found in the decoded
                // file equals the byte offset of the UTF-16 literal "accepted"; overwriting that
                // byte changes signed content, so the signature no longer matches and the caller
                // is refused.
                int iText = latin1.GetString(abyCaller).IndexOf(latin1.GetString(Encoding.Unicode.GetBytes("accepted")), StringComparison.Ordinal);
                abyCaller[iText] = (byte)'A';
                File.WriteAllBytes(Path.Combine(sDir, "changed.exe"), abyCaller);
                Assert.Equal("caller refused", Run(sDir, "mono", "changed.exe"));
            }
            finally
            {
                Directory.Delete(sDir, true);
            }
        }
    }
}
