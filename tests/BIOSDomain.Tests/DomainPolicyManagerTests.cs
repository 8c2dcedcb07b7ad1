/*
 * Exercises CPTDomainPolicyManager_HP: reading the BIOS capabilities and their background refresh,
 * reading all policies, and writing the one-step logon, spare-key and token policies of each user.
 * Get and Set wrap the manager's out-parameter calls and return the result code, while Tokens and
 * PublicKeySize pull values out of the returned XML. The capabilities test depends on state that
 * outlives one call: a first answer is cached, so after the BIOS changes the old answer is served
 * until the refresh replaces it, and the test polls for that. The write tests compare the BIOS
 * text before and after rejected input.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace BIOSDomain.Tests
{
    public class DomainPolicyManagerTests : TestHost
    {
        /// <summary>
        /// {0} is the DomainPolicy Name, and {1} is extra XML placed inside the Token element after
        /// its two Name/Status pairs, used to slip in an unexpected element.
        /// </summary>
        private const string SetAllPoliciesInput =
            "<DPM_SetAllPoliciesInput xmlns='" + Ns + "'>" +
            "<DomainPolicy><Name>{0}</Name><OneStepLogonPolicy>Disabled</OneStepLogonPolicy>" +
            "<SpareKey><Status>Disabled</Status><Override>Enabled</Override></SpareKey></DomainPolicy>" +
            "<TokenPolicyCollection><UserSettings><User><UserID><SID>S-1-5-21-7-1001</SID></UserID><MultiFactorRule>Two</MultiFactorRule>" +
            "<Tokens><Token><Name>Password</Name><Status>Enabled</Status><Name>SmartCard</Name><Status>Enabled</Status>{1}</Token></Tokens>" +
            "</User></UserSettings></TokenPolicyCollection></DPM_SetAllPoliciesInput>";

        private const string TwoUsers = "<SystemPolicy>0104</SystemPolicy><SpareKeyFeatures>01000000</SpareKeyFeatures>";

        private static int Get(enPTANCommand_HP eCommand, out object oOutput, out string sError)
        {
            int plResult;
            object oReserved;
            new CPTDomainPolicyManager_HP().Get(eCommand, null, out oOutput, out plResult, out sError, null, out oReserved);
            return plResult;
        }

        private static int Set(enPTANCommand_HP eCommand, string sInput, out string sError)
        {
            int plResult;
            object oOutput, oReserved;
            new CPTDomainPolicyManager_HP().Set(eCommand, sInput, out oOutput, out plResult, out sError, null, out oReserved);
            return plResult;
        }

        /// <summary>
        /// Flattens each Token to the texts of its children joined by spaces; e.g. a Token whose
        /// children hold SpareKey and 1.5 becomes "SpareKey 1.5", and one holding Password and
        /// Enabled becomes "Password Enabled".
        /// </summary>
        private static string[] Tokens(object oOutput)
        {
            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            return xDoc.SelectNodes("//pt:Tokens/pt:Token", nsMgr).Cast<XmlNode>()
                .Select(xn => string.Join(" ", xn.ChildNodes.Cast<XmlNode>().Select(c => c.InnerText))).ToArray();
        }

        private static string PublicKeySize(object oOutput)
        {
            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            return xDoc.SelectSingleNode("//pt:SystemCapabilities/pt:PublicKeySize", nsMgr).InnerText;
        }

        [Fact]
        public void CapabilitiesListTheBiosTokensAreCachedAndRefreshedInTheBackground()
        {
            object oOutput;
            string sError;
            Assert.Equal(0, Get(enPTANCommand_HP.eDPM_GET_CAPABILITES, out oOutput, out sError));
            // Without seeded capabilities, the expected answer lists four tokens and a key size of
            // 1024, and the query leaves SpareKeyFeatures at 03000000.
            Assert.Equal(new[] { "Password", "Fingerprint", "SmartCard", "SpareKey 1.5" }, Tokens(oOutput));
            Assert.Equal("1024", PublicKeySize(oOutput));
            Assert.Equal("03000000", BiosValue("/BIOS/SpareKeyFeatures"));

            // a BIOS with SpareKey 2.0 and no fingerprint: the cache answers, the background refresh then reports it
            SetBios("<SpareKeyFeatures>03000200</SpareKeyFeatures>",
                "<Capabilities Password='1' Fingerprint='0' JavaCard='1' HPSpareKey='1' SK20='1' UUK='1' SIDInASCII='0' AuthNext='1' />");
            // The BIOS now reports different capabilities, but this call must still return the
            // earlier answer with 1024.
            Assert.Equal(0, Get(enPTANCommand_HP.eDPM_GET_CAPABILITES, out oOutput, out sError));
            Assert.Equal("1024", PublicKeySize(oOutput));

            // the refresh waits until four minutes after the system's start
            long lWaitMs = 10000 + Math.Max(0, 240000 - (uint)Environment.TickCount);
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 100 ms until the key size moves off 1024 or the time runs out; if the
            // refresh never arrives, the asserts below fail.
            do
            {
                Thread.Sleep(100);
                Get(enPTANCommand_HP.eDPM_GET_CAPABILITES, out oOutput, out sError);
            } while (PublicKeySize(oOutput) == "1024" && sw.ElapsedMilliseconds < lWaitMs);
            // After the refresh, the list follows the new capabilities: no Fingerprint, SpareKey
            // 2.0, and a key size of 2048.
            Assert.Equal(new[] { "Password", "SmartCard", "SpareKey 2.0" }, Tokens(oOutput));
            Assert.Equal("2048", PublicKeySize(oOutput));
        }

        [Fact]
        public void AllPoliciesReportSpareKeySsoAndEachBiosUser()
        {
            // alice's Policy 0105 and bob's 0002 are expected to read as Two with Password and
            // SmartCard on for alice, and Any with only Fingerprint on for bob; SpareKeyFeatures
            // 01000000 reads as spare key Disabled with Override Enabled.
            SetBios("<SpareKeyFeatures>01000000</SpareKeyFeatures>" + User("S-1-5-21-7-1001", "alice", "0105") + User("S-1-5-21-7-1002", "bob", "0002"));

            object oOutput;
            string sError;
            Assert.Equal(0, Get(enPTANCommand_HP.eDPM_GET_ALL_POLICIES, out oOutput, out sError));

            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            Assert.Equal("Disabled", xDoc.SelectSingleNode("//pt:DomainPolicy/pt:SpareKey/pt:Status", nsMgr).InnerText);
            Assert.Equal("Enabled", xDoc.SelectSingleNode("//pt:DomainPolicy/pt:SpareKey/pt:Override", nsMgr).InnerText);
            // the BIOS had no system policy: the default (one-step logon) is written and reported
            Assert.Equal("0104", BiosValue("/BIOS/SystemPolicy"));
            Assert.Equal("Enabled", xDoc.SelectSingleNode("//pt:SSO/pt:Status", nsMgr).InnerText);

            XmlNodeList users = xDoc.SelectNodes("//pt:UserSettings/pt:User", nsMgr);
            Assert.Equal(2, users.Count);
            Assert.Equal("S-1-5-21-7-1001", users[0].SelectSingleNode("pt:UserID/pt:SID", nsMgr).InnerText);
            Assert.Equal("Two", users[0].SelectSingleNode("pt:MultiFactorRule", nsMgr).InnerText);
            // Tokens flattens both users in document order, three entries each, with alice first.
            Assert.Equal(new[] { "Password Enabled", "SmartCard Enabled", "Fingerprint Disabled", "Password Disabled", "SmartCard Disabled", "Fingerprint Enabled" },
                Tokens(oOutput));
            Assert.Equal("Any", users[1].SelectSingleNode("pt:MultiFactorRule", nsMgr).InnerText);

            // a BIOS that answers its system policy with no bytes: an error, not a report without the users
            SetBios("<SpareKeyFeatures>01000000</SpareKeyFeatures><SystemPolicy></SystemPolicy>" + User("S-1-5-21-7-1001", "alice"));
            // An empty SystemPolicy value yields PT_EXCEPTION with an exception message instead of
            // a partial report.
            Assert.Equal((int)enHS_RETURN_CODES.PT_EXCEPTION, Get(enPTANCommand_HP.eDPM_GET_ALL_POLICIES, out oOutput, out sError));
            Assert.Contains("Exception", sError);
        }

        [Fact]
        public void SetAllPoliciesWritesOneStepLogonSpareKeyAndUserTokenPolicies()
        {
            SetBios("<SystemPolicy>0105</SystemPolicy><SpareKeyFeatures>02000100</SpareKeyFeatures>" + User("S-1-5-21-7-1001", "alice"));

            string sError;
            // One-step logon Disabled turns system policy 0105 into 0005, SpareKey Disabled with
            // Override Enabled turns 02000100 into 01000100, and the Two rule with Password and
            // SmartCard is written as user Policy 0105.
            Assert.Equal(0, Set(enPTANCommand_HP.eDPM_SET_ALL_POLICIES, string.Format(SetAllPoliciesInput, "BIOS", string.Empty), out sError));
            Assert.Equal("0005", BiosValue("/BIOS/SystemPolicy"));
            Assert.Equal("01000100", BiosValue("/BIOS/SpareKeyFeatures"));
            Assert.Equal("0105", BiosValue("/BIOS/User/@Policy"));

            object oOutput;
            // Reading back gives SSO Disabled and the Two rule, matching what Set wrote.
            Assert.Equal(0, Get(enPTANCommand_HP.eDPM_GET_ALL_POLICIES, out oOutput, out sError));
            XmlDocument xDoc;
            XmlNamespaceManager nsMgr = Load(oOutput, out xDoc);
            Assert.Equal("Disabled", xDoc.SelectSingleNode("//pt:SSO/pt:Status", nsMgr).InnerText);
            Assert.Equal("Two", xDoc.SelectSingleNode("//pt:User/pt:MultiFactorRule", nsMgr).InnerText);

            // one-step logon not written (no system policy, or none that can be read): the failure is reported and no user changes
            foreach (string sPolicy in new[] { string.Empty, "<SystemPolicy></SystemPolicy>" })
            {
                SetBios(sPolicy + "<SpareKeyFeatures>02000100</SpareKeyFeatures>" + User("S-1-5-21-7-1001", "alice"));
                Assert.NotEqual(0, Set(enPTANCommand_HP.eDPM_SET_ALL_POLICIES, string.Format(SetAllPoliciesInput, "BIOS", string.Empty), out sError));
                // The user Policy must be 0001, not the 0105 that a successful write gives, so
                // token policies are not written once the one-step logon write fails.
                Assert.Equal("0001", BiosValue("/BIOS/User/@Policy"));
            }
        }

        [Fact]
        public void SetAllPoliciesChangesNothingForInvalidInputOrAnotherDomain()
        {
            string sState = "<SystemPolicy>0105</SystemPolicy><SpareKeyFeatures>02000100</SpareKeyFeatures>" + User("S-1-5-21-7-1001", "alice");
            SetBios(sState);
            string sBefore = Bios().OuterXml;

            string sError;
            // An unknown element inside Token rejects the whole input with PT_EXCEPTION and an
            // error naming the element, and the BIOS text is left unchanged.
            Assert.Equal((int)enHS_RETURN_CODES.PT_EXCEPTION,
                Set(enPTANCommand_HP.eDPM_SET_ALL_POLICIES, string.Format(SetAllPoliciesInput, "BIOS", "<Colour>red</Colour>"), out sError));
            Assert.Contains("Colour", sError);
            Assert.Equal(sBefore, Bios().OuterXml);

            // Input for the OS domain is accepted with result 0 but writes nothing, unlike the
            // activator, which rejects such input.
            Assert.Equal(0, Set(enPTANCommand_HP.eDPM_SET_ALL_POLICIES, string.Format(SetAllPoliciesInput, "OS", string.Empty), out sError));
            Assert.Equal(sBefore, Bios().OuterXml);
        }

        [Fact]
        public void UnsupportedCommandsAreInvalid()
        {
            object oOutput;
            string sError;
            // A write command passed to Get, or a read command passed to Set, yields
            // PT_INVALID_COMMAND.
            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_COMMAND, Get(enPTANCommand_HP.eDPM_SET_ALL_POLICIES, out oOutput, out sError));
            Assert.Equal((int)enHS_RETURN_CODES.PT_INVALID_COMMAND, Set(enPTANCommand_HP.eDPM_GET_ALL_POLICIES, "<x/>", out sError));
        }
    }
}
