/*
 * Checks AdAuth's authenticate, reset and change calls against accounts provisioned in a Samba
 * domain, comparing their JSON answers with exact strings or prefixes.
 */
using DotNetWindows;
using Xunit;

namespace AdAuthTests
{
    /// <summary>Runs AdAuth against the Samba domain controller that tests/samba.sh provisions.</summary>
    public class AdAuthTests
    {
        /// <summary>
        /// This is the exact answer of every successful call. Failures are matched by prefix
        /// because their errorMessage varies.
        /// </summary>
        const string Success = "{\"status\":\"SUCCESS\",\"errorCode\":0,\"errorMessage\":\"\"}";

        [Fact]
        public void AuthenticateAcceptsTheRightPasswordAndReportsCode49ForAWrongOne()
        {
            // 49 is the LDAP result code for invalid credentials.
            Assert.Equal(Success, AdAuth.AuthenticateUser("127.0.0.1", "alice@example.test", "Alice-Pass1!"));
            Assert.StartsWith("{\"status\":\"FAILURE\",\"errorCode\":49,", AdAuth.AuthenticateUser("127.0.0.1", "alice@example.test", "wrong"));
        }

        [Fact]
        public void AdministratorResetsAnotherAccountsPassword()
        {
            Assert.Equal(Success, AdAuth.ResetDomainPassword("localhost", "Administrator@example.test", "Adm1n-Pass!", "EXAMPLE\\bob", "Bob-Reset2!", true));
            // Authenticating with the new password proves the reset took effect, not just that the
            // call answered SUCCESS.
            Assert.Equal(Success, AdAuth.AuthenticateUser("localhost", "bob@example.test", "Bob-Reset2!", true));
        }

        [Fact]
        public void ResetOfAnUnknownAccountReportsMinusOne()
        {
            string answer = AdAuth.ResetDomainPassword("localhost", "Administrator@example.test", "Adm1n-Pass!", "nobody", "Nobody-Pass2!", true);
            Assert.StartsWith("{\"status\":\"FAILURE\",\"errorCode\":-1,\"errorMessage\":\"User 'nobody' not found", answer);
        }

        [Fact]
        public void UserChangesOwnPasswordOnlyWithTheOldOne()
        {
            // The wrong old password is tried first, while carol still has her provisioned
            // password. After the change succeeds the directory keeps "Carol-New2!", so the second
            // step can pass only against a freshly provisioned domain.
            Assert.StartsWith("{\"status\":\"FAILURE\",\"errorCode\":49,", AdAuth.ChangeDomainPassword("localhost", "carol@example.test", "wrong", "Carol-New2!", true));
            Assert.Equal(Success, AdAuth.ChangeDomainPassword("localhost", "carol@example.test", "Carol-Pass1!", "Carol-New2!", true));
            Assert.Equal(Success, AdAuth.AuthenticateUser("localhost", "carol@example.test", "Carol-New2!", true));
        }
    }
}
