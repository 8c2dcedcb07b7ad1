/*
 * Exercises CPTDomainActivator_HP against the seeded BIOS: activating and deactivating the BIOS
 * domain, adding, editing and removing single users, and rejecting input that names another
 * domain, lacks a command or arrives under the wrong command. Inputs are built as XML strings in
 * the pt namespace from the user fragments below. Results are checked both in the returned XML,
 * through Sids and State, and in the BIOS contents, through Bios and BiosValue. Several tests
 * compare the whole BIOS text before and after a failing call to prove that nothing was written.
 */
using System.Xml;
using Xunit;

namespace BIOSDomain.Tests
{
    public class DomainActivatorTests : TestHost
    {
        /// <summary>
        /// Alice and Bob carry only an identity; Carol adds a MultiFactorRule of Two with Password
        /// and Fingerprint enabled, which the add test expects to be stored as user Policy 0103.
        /// </summary>
        private const string Alice = "<User><UserID><SID>S-1-5-21-7-1001</SID><Name>alice</Name><Domain>CORP</Domain><FullName>Alice Example</FullName></UserID></User>";
        private const string Bob = "<User><UserID><SID>S-1-5-21-7-1002</SID><Name>bob</Name><Domain>CORP</Domain><FullName>Bob Example</FullName></UserID></User>";
        private const string Carol = "<User><UserID><SID>S-1-5-21-7-1003</SID><Name>carol</Name><Domain>CORP</Domain><FullName>Carol Example</FullName></UserID>" +
            "<MultiFactorRule>Two</MultiFactorRule><Tokens><Token><Name>Password</Name><Status>Enabled</Status></Token><Token><Name>Fingerprint</Name><Status>Enabled</Status></Token></Tokens></User>";

        /// <summary>
        /// sDomain fills the DomainPolicy Name that the activator compares with its own domain, and
        /// sCommand fills the ActivationCommand; one-step logon is requested off in every input
        /// built here, and an OS domain is listed as already activated.
        /// </summary>
        private static string ActivateDomain(string sDomain, string sCommand, string sUsers)
        {
            return "<DA_ActivateDomain xmlns='" + Ns + "'><DomainPolicy><Name>" + sDomain + "</Name><ActivationCommand>" + sCommand + "</ActivationCommand>" +
                "<OneStepLogonPolicy>disable</OneStepLogonPolicy></DomainPolicy>" +
                "<DomainInformation><Domain><Name>OS</Name><ActivationState>Activated</ActivationState></Domain></DomainInformation>" +
                "<UserPolicy>" + sUsers + "</UserPolicy></DA_ActivateDomain>";
        }

        /// <summary>
        /// Wraps users in set-user input for the BIOS domain; sCommand is the ActivationCommand,
        /// such as adduser, edituser or removeuser.
        /// </summary>
        private static string SetUser(string sCommand, string sUsers)
        {
            return "<DA_SetUserInput xmlns='" + Ns + "'><DomainPolicy><Name>BIOS</Name><ActivationCommand>" + sCommand + "</ActivationCommand></DomainPolicy>" +
                "<UserPolicy>" + sUsers + "</UserPolicy></DA_SetUserInput>";
        }

        /// <summary>
        /// Hands back the result code taken from the out parameter; no test checks the null
        /// argument or oReserved.
        /// </summary>
        private static int Set(enPTANCommand_HP eCommand, string sInput, out object oOutput, out string sError)
        {
            int plResult;
            object oReserved;
            new CPTDomainActivator_HP().Set(eCommand, sInput, out oOutput, out plResult, out sError, null, out oReserved);
            return plResult;
        }

        /// <summary>
        /// Shortcut for tests that need only the set-user result code and ignore the output and
        /// error text.
        /// </summary>
        private static int Set(string sInput)
        {
            object oOutput;
            string sError;
            return Set(enPTANCommand_HP.eDA_SET_USER, sInput, out oOutput, out sError);
        }

        /// <summary>
        /// Lists the returned user SIDs in document order, separated by single spaces, e.g.
        /// "S-1-5-21-7-1001 S-1-5-21-7-1002", or an empty string when there are none.
        /// </summary>
        private static string Sids(object oOutput)
        {
            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            string sSids = string.Empty;
            foreach (XmlNode xn in xDoc.SelectNodes("//pt:SystemPolicy/pt:UserPolicy/pt:User/pt:UserID/pt:SID", nsMgr))
                sSids += xn.InnerText + " ";
            return sSids.Trim();
        }

        /// <summary>
        /// Throws instead of failing an assertion if the output has no ActivationState element.
        /// </summary>
        private static string State(object oOutput)
        {
            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            return xDoc.SelectSingleNode("//pt:ActivationState", nsMgr).InnerText;
        }

        [Fact]
        public void ActivateSetsSystemPolicyReplacesTheUsersAndGetAllInfoReportsThem()
        {
            // mallory is in the BIOS before activation and must be gone afterwards, so activation
            // replaces the user list instead of merging into it.
            SetBios(User("S-1-5-21-7-1009", "mallory"));

            object oOutput;
            string sError;
            Assert.Equal(0, Set(enPTANCommand_HP.eDA_ACTIVATE_DOMAIN, ActivateDomain("BIOS", "activate", Alice + Bob), out oOutput, out sError));
            Assert.Equal("Activated", State(oOutput));
            Assert.Equal("S-1-5-21-7-1001 S-1-5-21-7-1002", Sids(oOutput));
            // With one-step logon disabled in the input, the system policy written is expected to
            // be 0005, and exactly the two users passed are stored.
            Assert.Equal("0005", BiosValue("/BIOS/SystemPolicy"));
            Assert.Equal(2, Bios().SelectNodes("/BIOS/User").Count);
            Assert.Null(Bios().SelectSingleNode("/BIOS/User[@SID='S-1-5-21-7-1009']"));

            int plResult;
            object oReserved;
            // A new activator instance must report the same state, users and FullName, so what the
            // activation stored survives beyond the instance that wrote it.
            new CPTDomainActivator_HP().Get(enPTANCommand_HP.eDA_GET_ALL_INFO, null, out oOutput, out plResult, out sError, null, out oReserved);
            Assert.Equal(0, plResult);
            Assert.Equal("Activated", State(oOutput));
            Assert.Equal("S-1-5-21-7-1001 S-1-5-21-7-1002", Sids(oOutput));
            Assert.Contains("<FullName>Bob Example</FullName>", (string)oOutput);
        }

        [Fact]
        public void SetUserAddsEditsAndRemovesBiosUsers()
        {
            SetBios("<SystemPolicy>0105</SystemPolicy>" + User("S-1-5-21-7-1001", "alice") + User("S-1-5-21-7-1002", "bob"));

            Assert.Equal(0, Set(SetUser("adduser", Carol)));
            Assert.Equal("0103", BiosValue("/BIOS/User[@SID='S-1-5-21-7-1003']/@Policy"));
            // Adding the same SID a second time fails with PT_USER_ALREADY_EXIST and does not
            // duplicate the user.
            Assert.Equal((int)enHS_RETURN_CODES.PT_USER_ALREADY_EXIST, Set(SetUser("adduser", Carol)));

            // Editing matches the user by SID and rewrites the stored FullName attribute.
            Assert.Equal(0, Set(SetUser("edituser", Bob.Replace("Bob Example", "Robert Example"))));
            Assert.Equal("Robert Example", BiosValue("/BIOS/User[@SID='S-1-5-21-7-1002']/@FullName"));

            Assert.Equal(0, Set(SetUser("removeuser", Alice)));
            Assert.Null(Bios().SelectSingleNode("/BIOS/User[@SID='S-1-5-21-7-1001']"));
            // Removing an absent user is an error, and the count of 2 confirms that only alice was
            // removed, leaving bob and carol.
            Assert.Equal((int)enHS_RETURN_CODES.PT_USER_DOES_NOT_EXIST, Set(SetUser("removeuser", Alice)));
            Assert.Equal(2, Bios().SelectNodes("/BIOS/User").Count);

            object oOutput;
            string sError;
            // The full overload is used here so that the error text can be checked as well as the
            // code.
            Assert.Equal((int)enHS_RETURN_CODES.PT_USER_DOES_NOT_EXIST, Set(enPTANCommand_HP.eDA_SET_USER, SetUser("edituser", Alice), out oOutput, out sError));
            Assert.Contains("does not exist", sError);
        }

        [Fact]
        public void AddingTheFirstUserWritesTheDefaultSystemPolicy()
        {
            // An empty BIOS has no system policy, so the first add must also write one.
            SetBios(string.Empty);

            Assert.Equal(0, Set(SetUser("adduser", Alice)));
            // Expected defaults: system policy 0104, and a user Policy of 0001 for a user given no
            // token rules.
            Assert.Equal("0104", BiosValue("/BIOS/SystemPolicy"));
            Assert.Equal("0001", BiosValue("/BIOS/User/@Policy"));
        }

        [Fact]
        public void DeactivateClearsTheDomainAndItsUserPolicy()
        {
            SetBios("<SystemPolicy>0105</SystemPolicy>" + User("S-1-5-21-7-1001", "alice"));

            object oOutput;
            string sError;
            // The users passed with deactivate are not kept; the output has no UserPolicy, and the
            // system policy becomes 0000.
            Assert.Equal(0, Set(enPTANCommand_HP.eDA_ACTIVATE_DOMAIN, ActivateDomain("BIOS", "deactivate", Alice), out oOutput, out sError));
            Assert.Equal("Deactivated", State(oOutput));
            Assert.DoesNotContain("UserPolicy", (string)oOutput);
            Assert.Equal("0000", BiosValue("/BIOS/SystemPolicy"));
        }

        [Fact]
        public void InputForAnotherDomainOrAnUnknownCommandChangesNothing()
        {
            SetBios("<SystemPolicy>0105</SystemPolicy>" + User("S-1-5-21-7-1001", "alice"));
            string sBefore = Bios().OuterXml;

            object oOutput;
            string sError;
            // Activation input naming OS is refused with PT_EXCEPTION and an error naming that
            // domain, and the BIOS text stays exactly as it was.
            Assert.Equal((int)enHS_RETURN_CODES.PT_EXCEPTION, Set(enPTANCommand_HP.eDA_ACTIVATE_DOMAIN, ActivateDomain("OS", "activate", Bob), out oOutput, out sError));
            Assert.Contains("intended for OS domain", sError);
            Assert.Equal(sBefore, Bios().OuterXml);

            // An unknown ActivationCommand gives PT_INVALID_COMMAND, a missing one gives
            // PT_INVALID_XML with the element named, and a policy-manager command sent to the
            // activator gives PT_INVALID_COMMAND.
            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_COMMAND, Set(SetUser("renameuser", Alice)));
            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_XML, Set(enPTANCommand_HP.eDA_SET_USER, SetUser("adduser", Alice).Replace("<ActivationCommand>adduser</ActivationCommand>", string.Empty), out oOutput, out sError));
            Assert.Contains("ActivationCommand", sError);
            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_COMMAND, Set(enPTANCommand_HP.eDPM_SET_ALL_POLICIES, SetUser("adduser", Bob), out oOutput, out sError));
            Assert.Equal(sBefore, Bios().OuterXml);
        }
    }
}
