/*
 * Drives the token configuration manager's Get and Set through one helper and checks their effect
 * on the BIOS state file. Set with the credentials command writes each listed token onto the BIOS
 * user with the matching SID. An unknown SID, or a command Set does not handle, is answered with
 * an error code.
 */
using Xunit;

namespace BIOSDomain.Tests
{
    public class TokenConfigManagerTests : TestHost
    {
        /// <summary>
        /// {0} takes the SID; listing two tokens lets one test cover replacing an existing
        /// credential and adding a new one.
        /// </summary>
        private const string SetUserInput =
            "<TCM_SetUserInput xmlns='" + Ns + "'><DomainPolicy><Name>BIOS</Name></DomainPolicy><UserPolicy>" +
            "<User><UserID><SID>{0}</SID></UserID><Tokens>" +
            "<Token><Name>Password</Name><Credential>bmN9YCQfe2B8h9Jn</Credential></Token>" +
            "<Token><Name>Fingerprint</Name><Credential>ZmluZ2VycHJpbnQ=</Credential></Token>" +
            "</Tokens></User></UserPolicy></TCM_SetUserInput>";

        /// <summary>
        /// A new manager per call keeps calls independent; the output object is dropped, and only
        /// the result code and error text come back.
        /// </summary>
        private static int Set(enPTANCommand_HP eCommand, string sInput, out string sError)
        {
            int plResult;
            object oOutput, oReserved;
            new CPTTokenConfigManager_HP().Set(eCommand, sInput, out oOutput, out plResult, out sError, null, out oReserved);
            return plResult;
        }

        [Fact]
        public void SetUserTokenCredentialsUpdatesTheListedBiosUser()
        {
            // The user starts with policy 0103 and a Password, so the asserts show the password
            // replaced, the fingerprint added and the policy kept.
            SetBios(User("S-1-5-21-7-1001", "alice", "0103", "Password='b2xk'"));

            string sError;
            Assert.Equal(0, Set(enPTANCommand_HP.eTCM_SET_USER_TOKEN_CREDENTIALS, string.Format(SetUserInput, "S-1-5-21-7-1001"), out sError));
            Assert.Equal("bmN9YCQfe2B8h9Jn", BiosValue("/BIOS/User/@Password"));
            Assert.Equal("ZmluZ2VycHJpbnQ=", BiosValue("/BIOS/User/@Fingerprint"));
            Assert.Equal("3", BiosValue("/BIOS/User/@Enrolled"));
            Assert.Equal("0103", BiosValue("/BIOS/User/@Policy"));
        }

        [Fact]
        public void SetUserTokenCredentialsOfAnUnknownUserAnswersUserDoesNotExist()
        {
            SetBios(User("S-1-5-21-7-1001", "alice"));

            string sError;
            Assert.Equal((int)enHS_RETURN_CODES.PT_USER_DOES_NOT_EXIST,
                Set(enPTANCommand_HP.eTCM_SET_USER_TOKEN_CREDENTIALS, string.Format(SetUserInput, "S-1-5-21-7-1999"), out sError));
            Assert.Equal("PT User 'S-1-5-21-7-1999' does not exist in BIOS Domain", sError);
            // The seeded user has no Password, so null here shows nothing was written.
            Assert.Null(BiosValue("/BIOS/User/@Password"));
        }

        [Fact]
        public void GetSupportsNoCommandAndSetOnlyTheCredentials()
        {
            object oOutput, oReserved;
            int plResult;
            string sError;
            // Get answers success with an empty string output for this command.
            new CPTTokenConfigManager_HP().Get(enPTANCommand_HP.eTCM_GET_CAPABILITIES, null, out oOutput, out plResult, out sError, null, out oReserved);
            Assert.Equal(0, plResult);
            Assert.Equal(string.Empty, oOutput);

            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_COMMAND,
                Set(enPTANCommand_HP.eTCM_GET_CAPABILITIES, string.Format(SetUserInput, "S-1-5-21-7-1001"), out sError));
        }
    }
}
