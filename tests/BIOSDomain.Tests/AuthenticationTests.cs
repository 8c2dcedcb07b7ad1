/*
 * Drives CPTAuthentication_HP.Get for the boot-status command against BIOS contents seeded through
 * TestHost, then reads the returned XML with XPath under the pt prefix. Each test seeds a LastAuth
 * record first, because Get reads whatever the BIOS holds at the moment of the call. The
 * assertions fix how its SpareKey and Tokens attributes map to the Yes/No status of each token,
 * and which failures come back as result codes with no output.
 */
using System.Xml;
using Xunit;

namespace BIOSDomain.Tests
{
    public class AuthenticationTests : TestHost
    {
        /// <summary>
        /// The token name is pasted into the XPath predicate between single quotes, so it must not
        /// contain a quote; a missing Status node makes InnerText throw a NullReferenceException
        /// instead of failing an assertion.
        /// </summary>
        private static string TokenAuthStatus(XmlDocument xDoc, XmlNamespaceManager nsMgr, string sToken)
        {
            return xDoc.SelectSingleNode("//pt:NonHardware/pt:Status[pt:Name='" + sToken + "']/pt:TokenAuthStatus", nsMgr).InnerText;
        }

        /// <summary>
        /// Returns the result code that Get writes to its out parameter, not a value of its own;
        /// the input is null because the boot-status command is given none.
        /// </summary>
        private static int GetBootStatus(out object oOutput, out string sError)
        {
            int plResult;
            new CPTAuthentication_HP().Get(enPTANCommand_HP.eGET_AUTH_BOOT_STATUS, null, out oOutput, out plResult, out sError);
            return plResult;
        }

        [Fact]
        public void BootStatusReportsTheUserTokensAndPayloadOfThePreBootAuthentication()
        {
            // Tokens='3' with SpareKey='0' is expected to give Password and Fingerprint Yes and
            // SmartCard and SpareKey No, and the Payload text must come back unchanged as
            // AuthPayload.
            SetBios("<LastAuth SID='S-1-5-21-7-1001' Name='alice' Domain='CORP' SpareKey='0' Tokens='3' Payload='cGF5bG9hZA==' />");

            object oOutput;
            string sError;
            Assert.Equal(0, GetBootStatus(out oOutput, out sError));

            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            Assert.Equal("S-1-5-21-7-1001", xDoc.SelectSingleNode("//pt:User/pt:SID", nsMgr).InnerText);
            Assert.Equal("alice", xDoc.SelectSingleNode("//pt:User/pt:Name", nsMgr).InnerText);
            Assert.Equal("CORP", xDoc.SelectSingleNode("//pt:User/pt:Domain", nsMgr).InnerText);
            Assert.Equal("Yes", TokenAuthStatus(xDoc, nsMgr, "Password"));
            Assert.Equal("Yes", TokenAuthStatus(xDoc, nsMgr, "Fingerprint"));
            Assert.Equal("No", TokenAuthStatus(xDoc, nsMgr, "SmartCard"));
            Assert.Equal("No", TokenAuthStatus(xDoc, nsMgr, "SpareKey"));
            Assert.Equal("cGF5bG9hZA==", xDoc.SelectSingleNode("//pt:NonHardware/pt:AuthPayload", nsMgr).InnerText);
        }

        [Fact]
        public void SpareKeyRecoveryReportsSpareKeyAndNoOtherToken()
        {
            // SpareKey='1' wins over Tokens='7': although the tokens value is higher than in the
            // test above, every other token must report No.
            SetBios("<LastAuth SID='S-1-5-21-7-1001' Name='alice' Domain='CORP' SpareKey='1' Tokens='7' Payload='' />");

            object oOutput;
            string sError;
            Assert.Equal(0, GetBootStatus(out oOutput, out sError));

            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            Assert.Equal("Yes", TokenAuthStatus(xDoc, nsMgr, "SpareKey"));
            Assert.Equal("No", TokenAuthStatus(xDoc, nsMgr, "Password"));
            Assert.Equal("No", TokenAuthStatus(xDoc, nsMgr, "Fingerprint"));
            Assert.Equal("No", TokenAuthStatus(xDoc, nsMgr, "SmartCard"));
        }

        [Fact]
        public void UnsignedCallerIsDeniedUnlessThePolicyAlwaysAllows()
        {
            // With this policy value cleared, Get checks its caller; the test runner is expected
            // to fail that check, so the result is PT_ACCESS_DENIED and the output stays null.
            SetPolicy("DisableThirdPartyCheck", null);
            SetBios("<LastAuth SID='S-1-5-21-7-1001' Name='alice' Domain='CORP' SpareKey='0' Tokens='1' Payload='' />");

            object oOutput;
            string sError;
            Assert.Equal((int)enHS_RETURN_CODES.PT_ACCESS_DENIED, GetBootStatus(out oOutput, out sError));
            Assert.Null(oOutput);
        }

        [Fact]
        public void OtherCommandsAndAMissingAuthenticationAreErrors()
        {
            object oOutput;
            int plResult;
            string sError;
            // A policy-manager command sent to the authentication class is rejected with
            // PT_INVALID_COMMAND.
            new CPTAuthentication_HP().Get(enPTANCommand_HP.eDPM_GET_CAPABILITES, null, out oOutput, out plResult, out sError);
            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_COMMAND, plResult);

            // With no LastAuth record, any non-zero code is accepted, but the output must stay
            // null.
            SetBios(string.Empty);
            Assert.NotEqual(0, GetBootStatus(out oOutput, out sError));
            Assert.Null(oOutput);
        }
    }
}
