using System;
using System.Threading.Tasks;
using Common.Client;
using Common.Client.Settings;
using RemoteSupport.Stubs;
using Xunit;

namespace CommonClient.Tests
{
    /// <summary>
    /// Starts the stand-ins once for the tests that need a server, and points the library at them.
    /// </summary>
    public class Servers : IAsyncLifetime
    {
        public ApiStub Api { get; private set; }
        public RelayServerStub Relay { get; private set; }

        public const string AdministrationKey = "admin-subscription";

        public async Task InitializeAsync()
        {
            Relay = RelayServerStub.Start();
            Api = await ApiStub.StartAsync();
            Api.Relays["localhost"] = Relay.Port;
            Relay.ApiBaseUrl = "https://" + Api.Hostname;
            Api.AdministrationKeys.Add(AdministrationKey);
            Common.Client.Api.Hostname = Api.Hostname;
        }

        public async Task DisposeAsync()
        {
            Relay.Dispose();
            await Api.DisposeAsync();
        }

        public static string NewUserName(string name) => $"{name}-{Guid.NewGuid():N}@example.com";

        /// <summary>
        /// Registers and signs in a new user, as the host's sign-in window does.
        /// </summary>
        public static async Task<string> SignInNewUser(string name, string subscriptionKey = null)
        {
            await SignOut();
            var userName = NewUserName(name);
            Assert.Equal(string.Empty, (await UserClient.RegisterAsync(userName, "password-1", name, subscriptionKey)).type);
            Assert.True((await UserClient.UserLoginAsync(userName, "password-1")).isSuccess);
            await UserClient.RefreshUserInfoAsync();
            return userName;
        }

        /// <summary>
        /// Signs out and forgets the key, so that the next call signs in as the machine alone.
        /// </summary>
        public static async Task SignOut()
        {
            await UserClient.LogoutAsync();
            ForgetSession();
            await UserClient.RefreshUserInfoAsync();
        }

        public static void ForgetSession()
        {
            GlobalSettings.SignatureKey = string.Empty;
        }
    }

    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }
}
