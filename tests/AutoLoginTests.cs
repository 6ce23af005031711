/*
 * Tests of automatic sign-in for saved default users. A user is saved as AutoAuthCredentials
 * carrying the SSO user hash, and Tick calls the administrator's private AutologinUsers through
 * reflection to run the sign-in attempts one tick at a time. A failed attempt writes a log line
 * containing "Next", and Delays reads back the wait recorded in each such line. The tests use
 * these waits to check the back-off sequence and how it resets after a success. SignInHash gets a
 * real hash by signing in through the Consumer, which reads the accounts file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IBardCore.Communication.WebServices;
using IBardCoreStructure.DataModel.LocalModel;
using MiddleLayerSubsystems;
using Xunit;

namespace IBardService.Tests
{
    public class AutoLoginTests
    {
        const string Ghost = "ghost@example.com";
        readonly IBardServiceAdministrator _administrator = Service.NewAdministrator();
        readonly string _log = Service.NewLog();

        /// <summary>
        /// Throws the Consumer's exception when the login and password are not in the accounts
        /// file, so callers must add an account first.
        /// </summary>
        static string SignInHash(string login, string password)
        {
            return new Consumer(null, null).LogOnToSSO(new PlainAuthCredentials(login, password, null)).UserHash;
        }

        [Fact]
        public void StartLogsSavedUsersOnWithoutAFrontEnd()
        {
            new IB24Profiles().AddDefaultUser(new AutoAuthCredentials(Service.Login, "S-1-22-1-1000", SignInHash(Service.Login, Service.Password)));
            // Start is expected to log the saved user on in the background; the loop below polls
            // for up to 5 s (50 × 100 ms) for a user with the profile hash derived here.
            string profileHash = new ProfilesMappingManager(null).GetProfileHash(SignInHash(Service.Login, Service.Password));

            _administrator.Start();
            try
            {
                for (int i = 0; i < 50 && _administrator.FindLoggedUser(profileHash) == null; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.NotNull(_administrator.FindLoggedUser(profileHash));
            }
            finally
            {
                _administrator.Stop();
            }
        }

        void Tick(int times)
        {
            // Each invocation counts as one tick. The method is looked up by name, so renaming it
            // in the administrator breaks these tests at run time.
            MethodInfo autologinUsers = typeof(IBardServiceAdministrator).GetMethod("AutologinUsers", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < times; i++)
            {
                // Passes null as the method's only argument.
                autologinUsers.Invoke(_administrator, new object[] { null });
            }
        }

        string[] Delays()
        {
            // Takes the second-to-last space-separated word of each line that contains "Next".
            return File.ReadAllLines(_log).Where(line => line.Contains("Next")).Select(line => line.Split(' ')[line.Split(' ').Length - 2]).ToArray();
        }

        [Fact]
        public void FailedSignInsBackOffUpToTwoHoursAndASuccessResetsTheBackOff()
        {
            string accounts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            string originalAccounts = File.ReadAllText(accounts);
            try
            {
                // The ghost account exists only long enough to get its hash. Once the file is
                // restored, every automatic sign-in with that hash fails as invalid credentials.
                File.AppendAllText(accounts, Ghost + ";pass;" + Ghost + ";ghost;false" + Environment.NewLine);
                string hash = SignInHash(Ghost, "pass");
                File.WriteAllText(accounts, originalAccounts);
                new IB24Profiles().AddDefaultUser(new AutoAuthCredentials(Ghost, "S-1-22-1-1000", hash));

                // The counts imply one tick per minute. After a 15-minute wait the 16th tick
                // retries, so 1+16+31+61+121 ticks give exactly five failures, with waits of 15,
                // 30, 60 and 120 minutes and then 120 again as the cap.
                Tick(1 + 16 + 31 + 61 + 121);
                Assert.Equal(new[] { "00:15:00", "00:30:00", "01:00:00", "02:00:00", "02:00:00" }, Delays());

                File.AppendAllText(accounts, Ghost + ";pass;" + Ghost + ";ghost;false" + Environment.NewLine);
                // With the account back, the retry due after the last two-hour wait succeeds. The
                // single tick after the file is restored is expected to fail and log 15 minutes
                // again, which shows the success reset the back-off.
                Tick(121);
                File.WriteAllText(accounts, originalAccounts);
                Tick(1);
                Assert.Equal("00:15:00", Delays().Last());
            }
            finally
            {
                // accounts.txt is shared with other tests, so its contents are put back even when
                // an assertion fails.
                File.WriteAllText(accounts, originalAccounts);
            }
        }

        [Fact]
        public void OtherFailuresAreRetriedAtTheNextTick()
        {
            // An empty login makes the Consumer throw InvalidLogonArgumentsException. Such
            // failures are expected to log no wait and to be retried on each of the three ticks.
            new IB24Profiles().AddDefaultUser(new AutoAuthCredentials("", "S-1-22-1-1000", "hash"));

            Tick(3);

            Assert.Empty(Delays());
            Assert.Equal(3, File.ReadAllLines(_log).Count(line => line.Contains("InvalidLogonArgumentsException:")));
        }

        [Fact]
        public async Task TicksThatWaitBehindAPendingLogonTryASavedUserOnce()
        {
            new IB24Profiles().AddDefaultUser(new AutoAuthCredentials(Ghost, "S-1-22-1-1000", "no such hash"));
            ServiceFacade facade = Service.Logon(_administrator);
            var frontEnd = new FakeGui("S-1-22-1-1000", true);
            facade.RegisterGuiProvider(frontEnd.Provider);
            frontEnd.Delay = TimeSpan.FromSeconds(1);

            // This logon for the same SID is held for a second by the slow front end. The 300 ms
            // head start lets it begin before the two concurrent ticks, which must wait behind it.
            Task logon = Task.Run(() => Service.Logon(_administrator, new PlainAuthCredentials(Service.Login, Service.Password, "S-1-22-1-1000"), sidToLogout: "S-1-22-1-1000"));
            await Task.Delay(300);
            await Task.WhenAll(logon, Task.Run(() => Tick(1)), Task.Run(() => Tick(1)));

            // The saved user, whose hash matches no account, is expected to be tried only once by
            // the two waiting ticks, giving a single 15-minute wait.
            Assert.Equal(new[] { "00:15:00" }, Delays());
        }
    }
}
