/*
 * Tests of logging on through the administrator: a logon creates a facade that can be found by its
 * profile hash and is reused by a second logon. Refused sign-ins are rethrown and logged, saved
 * credentials are matched by their SSO hash, and a saved logon is kept as a default user.
 */
using System;
using System.IO;
using System.Linq;
using IBardCommon.Exceptions.Credentials;
using IBardCoreStructure.DataModel.LocalModel;
using MiddleLayerSubsystems;
using ServiceClientCommon.Exceptions;
using Xunit;

namespace IBardService.Tests
{
    public class LogonTests
    {
        readonly IBardServiceAdministrator _administrator = Service.NewAdministrator();

        [Fact]
        public void LogonCreatesAFacadeThatLookupsFindAndASecondLogonReuses()
        {
            ServiceFacade facade = Service.Logon(_administrator, "S-1-22-1-1000");

            Assert.Same(facade, _administrator.FindLoggedUser(facade.LoggedUserContext.ProfileHash));
            Assert.Same(facade, Service.Logon(_administrator, "S-1-22-1-1000"));
            // No front end is registered, so both GUI lookups are expected to give null.
            Assert.Null(_administrator.FindLoggedUserWithGUI("S-1-22-1-1000"));
            Assert.Null(_administrator.FindLoggedUserWithGUI(new PlainAuthCredentials(Service.Login, Service.Password, "S-1-22-1-1000")));
        }

        /// <summary>
        /// A wrong password gives InvalidCredentialsException, logged twice; an empty password is
        /// stopped earlier with InvalidLogonArgumentsException, logged once. Lines are counted by
        /// the full type name followed by a colon.
        /// </summary>
        [Theory]
        [InlineData("wrong", typeof(InvalidCredentialsException), 2)]
        [InlineData("", typeof(InvalidLogonArgumentsException), 1)]
        public void EndLoginRethrowsWhatTheSignInRefused(string password, Type expected, int timesLogged)
        {
            string log = Service.NewLog();
            var credentials = new PlainAuthCredentials(Service.Login, password, "S-1-22-1-1000");

            Exception thrown = Record.Exception(() => Service.Logon(_administrator, credentials));

            Assert.IsType(expected, thrown);
            Assert.Equal(timesLogged, File.ReadAllLines(log).Count(line => line.Contains(expected.FullName + ":")));
        }

        [Fact]
        public void AutoCredentialsFindTheFacadeOfTheirSignInHash()
        {
            ServiceFacade facade = Service.Logon(_administrator);
            // The login name differs from the account's, but the hash is the same, so the match is
            // expected to go by the hash alone.
            var saved = new AutoAuthCredentials("another name", "S-1-22-1-1000", facade.LoggedUserContext.SSOUserHash);

            Assert.Same(facade, Service.Logon(_administrator, saved));
        }

        [Fact]
        public void ASavedLogonLeavesTheUserAsADefaultUser()
        {
            ServiceFacade facade = Service.Logon(_administrator, new PlainAuthCredentials(Service.Login, Service.Password, "S-1-22-1-1000"), true);

            // Assert.Equal compares the arrays element by element, using the equality of
            // AutoAuthCredentials.
            Assert.Equal(new[] { new AutoAuthCredentials(Service.Login, "S-1-22-1-1000", facade.LoggedUserContext.SSOUserHash) },
                         new IB24Profiles().GetDefaultUsers());
        }
    }
}
