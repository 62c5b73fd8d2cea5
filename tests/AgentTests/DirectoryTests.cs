/*
 * Exercises PAMConnector's request validation and the domain group operations against a Samba
 * domain controller. Membership is checked through samba-tool output, independently of the code
 * under test. Connector answers are parsed from their JSON envelopes, and a group call nests a
 * per-group array under data.data.
 */
using System;
using System.Diagnostics;
using NewDotnetWindows;
using NewDotnetWindows.OperationHandler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AgentTests
{
    public class DirectoryTests
    {
        /// <summary>
        /// Malformed JSON fails validation, a request without operationName is an invalid
        /// operation, and a "computer-" operation is an unknown category. Each answer's data is a
        /// plain string.
        /// </summary>
        [Theory]
        [InlineData("{not json", "Json Data Validation Failed")]
        [InlineData("{\"data\":{}}", "Invalid operation")]
        [InlineData("{\"operationName\":\"computer-list\"}", "Invalid operation category")]
        public void ValidationAnswers(string request, string answer)
        {
            Assert.Equal(answer, (string)JObject.Parse(PAMConnector.connector(request))["data"]);
        }

        static string Samba(string args)
        {
            // SAMBA_DIR points at the provisioned domain's directory, falling back to
            // /tmp/pmp-samba when unset; -s selects that domain's smb.conf.
            var info = new ProcessStartInfo("samba-tool", args + " -s " + (Environment.GetEnvironmentVariable("SAMBA_DIR") ?? "/tmp/pmp-samba") + "/etc/smb.conf")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps samba-tool from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static JArray GroupCall(string operation, string dnsName, string account, string guid, string password = "Adm1n-Pass!")
        {
            var request = new JObject
            {
                { "operationName", "group-" + operation },
                { "data", new JObject { { "dnsName", dnsName }, { "userName", "Administrator@example.test" }, { "password", password }, { "accountName", account }, { "groupGUID", guid } } }
            };
            // The outer data holds another object whose own data is the array with one answer per
            // group.
            return (JArray)JObject.Parse(PAMConnector.connector(request.ToString()))["data"]["data"];
        }

        [Fact]
        public void DomainGroupMembershipChangesOnSamba()
        {
            var pam = new DotNetWindows.PamOperation();
            const string user = "CN=alice,CN=Users,DC=example,DC=test", group = "CN=Operators,CN=Users,DC=example,DC=test";

            // true adds the user to the group and false removes it, each checked through
            // samba-tool's member list.
            Assert.True(pam.userOperationToDomainGroup("127.0.0.1", "Administrator@example.test", "Adm1n-Pass!", user, group, true));
            Assert.Contains("alice", Samba("group listmembers Operators"));
            Assert.True(pam.userOperationToDomainGroup("127.0.0.1", "Administrator@example.test", "Adm1n-Pass!", user, group, false));
            Assert.DoesNotContain("alice", Samba("group listmembers Operators"));
            // A wrong password makes the call return false rather than throw.
            Assert.False(pam.userOperationToDomainGroup("127.0.0.1", "Administrator@example.test", "wrong", user, group, true));
        }

        [Fact]
        public void GroupMembershipCallsAnswerPerGroupAgainstSamba()
        {
            // The GUID is the text after "objectGUID: " in samba-tool's output; indexing throws if
            // that label is missing.
            string guid = Samba("group show Auditors --attributes=objectGUID").Split(new[] { "objectGUID: " }, StringSplitOptions.None)[1].Trim();

            var unknown = GroupCall("addUserToGroups", "LDAP://127.0.0.1/DC=example,DC=test", "nobody", guid);
            // An account the directory lacks is answered per group with a message, not by an
            // exception.
            Assert.Equal("Username not found", (string)unknown[0]["message"]);

            // Mono binds "LDAP://host" to an empty DN where ADSI binds it to the domain, so the user
            // is found only under a path with the domain's DN, and the group path built from it is
            // then refused. Each group still gets its own answer, and membership is unchanged.
            var added = GroupCall("addUserToGroups", "LDAP://127.0.0.1/DC=example,DC=test", "bob", guid);
            Assert.Equal(guid, (string)added[0]["groupGUID"]);
            Assert.Equal("FAILED", (string)added[0]["status"]);
            Assert.DoesNotContain("bob", Samba("group listmembers Auditors"));

            // A refused bind is answered as a failure, not as an empty list.
            Assert.Equal("FAILED", (string)GroupCall("addUserToGroups", "LDAP://127.0.0.1/DC=example,DC=test", "bob", guid, "wrong")[0]["status"]);
            var ous = (JObject)new OrgUnitOperation().getAllOUInDomain("LDAP://127.0.0.1/DC=example,DC=test", "Administrator@example.test", "wrong", "(objectClass=organizationalUnit)");
            // getAllOUInDomain also reports the refused bind through its status field.
            Assert.Equal("FAILED", (string)ous["status"]);
        }
    }
}
