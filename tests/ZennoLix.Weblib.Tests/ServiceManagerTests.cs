/*
 * Checks that the Google service manager restores, rejects and clears a login stored under HKCU
 * Software\SignApp, with the local care server answering its queries. The constructor reads
 * Care.Server so the server and its settings exist, then deletes the key so each test starts
 * empty; each test deletes it again in finally. Settled waits up to ten seconds for the status to
 * leave Unknown, because the login check completes in the background.
 */
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ZennoLix.Weblib.Tests
{
    public class ServiceManagerTests
    {
        /// <summary>
        /// Subkey of HKEY_CURRENT_USER holding Account, NetID and LastAccount.
        /// </summary>
        private const string Key = @"Software\SignApp";

        public ServiceManagerTests()
        {
            Assert.NotNull(Care.Server);
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        /// <summary>
        /// A null argument leaves that value unset, so a test can store a partial login.
        /// </summary>
        private static void Store(string account, string netID)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                if (account != null) { key.SetValue("Account", account); }
                if (netID != null) { key.SetValue("NetID", netID); }
            }
        }

        private static WebServiceStatus Settled(SAWebServiceManager manager)
        {
            // Returns whatever status holds after the wait; on timeout that is still Unknown and
            // the caller's assert fails.
            SpinWait.SpinUntil(() => manager.Status != WebServiceStatus.Unknown, 10000);
            return manager.Status;
        }

        [Fact]
        public void GetInstanceRestoresTheLoginStateFromTheRegistry()
        {
            try
            {
                Store("shop@example.com", "net-100");
                // GetInstance restores the stored login itself, while the new instances below need
                // UpdateLoginStatus.
                SAGoogleServiceManager manager = SAGoogleServiceManager.GetInstance();
                Assert.Equal(WebServiceStatus.Connected, Settled(manager));
                Assert.Equal("shop@example.com", manager.Account);
                Assert.Equal("net-100", manager.NetworkID);

                // Without NetID the stored login is not used, and the status becomes Disabled.
                Registry.CurrentUser.DeleteSubKeyTree(Key);
                Store("shop@example.com", null);
                var missing = new SAGoogleServiceManager();
                missing.UpdateLoginStatus();
                Assert.Equal(WebServiceStatus.Disabled, Settled(missing));

                // An account the server does not know: the query completes with a null NetworkID
                // and the status stays Unknown.
                Store("nobody@example.com", "net-999");
                var unknown = new SAGoogleServiceManager();
                var asked = new ManualResetEventSlim();
                SAWebQueryCompleteEventArgs query = null;
                unknown.SAWebQueryCompleted += (s, e) => { query = e; asked.Set(); };
                unknown.UpdateLoginStatus();
                Assert.True(asked.Wait(10000));
                Assert.Null(query.NetworkID);
                // The short pause gives any late status change time to appear before checking that
                // none happened.
                Thread.Sleep(200);
                Assert.Equal(WebServiceStatus.Unknown, unknown.Status);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }

        [Fact]
        public void DisableSignsOutAndKeepsTheLastAccount()
        {
            try
            {
                Store("cafe@example.com", "net-200");
                var manager = new SAGoogleServiceManager();
                manager.UpdateLoginStatus();
                Assert.Equal(WebServiceStatus.Connected, Settled(manager));

                // Disable signs out at once, moves the account to LastAccount and removes Account
                // and NetID.
                Assert.True(manager.Disable());
                Assert.Equal(WebServiceStatus.Disabled, manager.Status);
                Assert.Equal(string.Empty, manager.Account);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
                {
                    Assert.Equal("cafe@example.com", key.GetValue("LastAccount"));
                    Assert.Null(key.GetValue("Account"));
                    Assert.Null(key.GetValue("NetID"));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }
    }
}
