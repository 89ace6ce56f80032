/*
 * Drives the account calls of UserClient against the test API server held by the Servers fixture,
 * one scenario per test. Each test first sets a known sign-in state through Servers helpers,
 * because UserClient, GlobalSettings and Api keep their session and host in static fields that all
 * tests share. The scenarios cover registration, sign-in with and without a second factor, profile
 * changes, password reset and deletion, how a replaced signature key and an error answer are
 * handled, request signing, and the fallback values the calls return when no API answers.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CentralizedAPI.Responses;
using Common.Client;
using Common.Client.Settings;
using Xunit;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class AccountTests
    {
        /// <summary>
        /// Kept so tests can reach the fake API directly, for example to read the reset token it
        /// issued for a user or to set a second factor.
        /// </summary>
        private readonly Servers servers;

        public AccountTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task AccountLifecycle()
        {
            // Signing out first makes sure no session left by an earlier test affects the
            // registration and logins below.
            await Servers.SignOut();
            var userName = Servers.NewUserName("alice");
            // Register answers with an empty type on success and a named type on refusal, so
            // calling it twice shows both the new account and the duplicate refusal.
            Assert.Equal(string.Empty, (await UserClient.RegisterAsync(userName, "password-1", "Alice")).type);
            Assert.Equal("UserAlreadyExists", (await UserClient.RegisterAsync(userName, "password-1", "Alice")).type);
            Assert.Equal("UserExists", (await UserClient.GetUserExistsResponseAsync(userName, "password-1")).type);

            // A refused login still returns a result object, with isSuccess false and an error
            // set, rather than null.
            var refused = await UserClient.UserLoginAsync(userName, "wrong");
            Assert.False(refused.isSuccess);
            Assert.NotNull(refused.error);
            Assert.True((await UserClient.UserLoginAsync(userName, "password-1")).isSuccess);

            var statusChanges = 0;
            // One refresh raises the event once; the handler is cleared before the assert so later
            // refreshes in other tests do not add to this counter.
            UserClient.OnUserStatusChanged = () => statusChanges++;
            await UserClient.RefreshUserInfoAsync();
            UserClient.OnUserStatusChanged = null;
            Assert.Equal(1, statusChanges);
            Assert.True(UserClient.IsLoggedIn);
            Assert.Equal(("Alice", false), (UserClient.userInfo.DisplayName, UserClient.IsAdministrationMode));
            Assert.False(UserClient.HasAccessToAdministrationConsole);

            // ChangeUserInfoAsync also updates the cached userInfo, so the new display name shows
            // without another refresh.
            Assert.True(await UserClient.ChangeUserInfoAsync(new ClientUserInfoResponse { DisplayName = "Alice B." }));
            Assert.Equal("Alice B.", UserClient.userInfo.DisplayName);
            Assert.True(await UserClient.LogoutAsync());

            // The real token is read back from the fake API; a made-up token gives "InvalidToken",
            // and after a real reset only the new password signs in.
            Assert.Equal(string.Empty, (await UserClient.CreateResetPasswordToken(userName)).type);
            Assert.Equal("InvalidToken", (await UserClient.ResetPassword("password-2", "not-a-token")).type);
            Assert.Equal(string.Empty, (await UserClient.ResetPassword("password-2", servers.Api.GetResetToken(userName))).type);
            Assert.False((await UserClient.UserLoginAsync(userName, "password-1")).isSuccess);
            Assert.True((await UserClient.UserLoginAsync(userName, "password-2")).isSuccess);

            // Once the signed-in user is deleted, both the existence check and a new reset request
            // answer "UserNotFound".
            Assert.True(await UserClient.DeleteUserAsync());
            Assert.Equal("UserNotFound", (await UserClient.GetUserExistsResponseAsync(userName, "password-2")).type);
            Assert.Equal("UserNotFound", (await UserClient.CreateResetPasswordToken(userName)).type);
        }

        [Fact]
        public async Task SecondFactorIsAskedThenChecked()
        {
            await Servers.SignOut();
            var userName = Servers.NewUserName("bob");
            await UserClient.RegisterAsync(userName, "password-1", "Bob");
            servers.Api.SetSecondFactor(userName, "123456");

            // Without a code the login fails with error type "twofa"; a wrong code fails and the
            // code set on the server succeeds.
            Assert.Equal("twofa", (await UserClient.UserLoginAsync(userName, "password-1")).error.type);
            Assert.False((await UserClient.UserLoginAsync(userName, "password-1", "654321")).isSuccess);
            Assert.True((await UserClient.UserLoginAsync(userName, "password-1", "123456")).isSuccess);
        }

        [Fact]
        public async Task RejectedKeyFallsBackToTheMachineSignIn()
        {
            var userName = await Servers.SignInNewUser("carol", Servers.AdministrationKey);
            Assert.True(UserClient.IsAdministrationMode);
            Assert.True(UserClient.HasAccessToAdministrationConsole);

            // The refresh below still returns the same user and leaves a different key in
            // GlobalSettings, so the client replaces a key the server rejects instead of keeping
            // it.
            GlobalSettings.SignatureKey = "a key the server never gave";
            await UserClient.RefreshUserInfoAsync();
            Assert.Equal(userName, UserClient.userInfo.UserName);
            Assert.NotEqual("a key the server never gave", GlobalSettings.SignatureKey);

            Assert.True(await UserClient.LogoutAsync());
            // After logout, a machine login gives a session with an empty user name and no
            // administration mode.
            Assert.True(await UserClient.MachineLoginAsync());
            await UserClient.RefreshUserInfoAsync();
            Assert.Equal(string.Empty, UserClient.userInfo.UserName);
            Assert.False(UserClient.IsAdministrationMode);

            // An error answer keeps the user info, and waiters keep waiting.
            Common.Client.Api.Hostname = servers.Api.Hostname + "/missing";
            await UserClient.RefreshUserInfoAsync();
            // The host is restored before any assert, so a failing assert cannot leave the shared
            // static host on the missing path for the tests that follow.
            Common.Client.Api.Hostname = servers.Api.Hostname;
            Assert.NotNull(UserClient.userInfo);
            Assert.False(UserClient.WaitForUserInfo(0));
            await UserClient.RefreshUserInfoAsync();
        }

        [Fact]
        public async Task RequestsAreSignedOverMethodUriAndBody()
        {
            await Servers.SignInNewUser("dave");
            using var client = new HttpClient();
            // The signature covers method, URI and body: the untouched message gets 200, and
            // changing any of them afterwards makes the server answer 401.
            var uri = Common.Client.Api.BaseUrl + "/userinfo";

            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(UserClient.CreateSignedMessage(HttpMethod.Post, uri, "{\"DisplayName\":\"Dave\"}"))).StatusCode);

            // The content is swapped after the message was signed, so the body no longer matches
            // its signature.
            var tampered = UserClient.CreateSignedMessage(HttpMethod.Post, uri, "{\"DisplayName\":\"Dave\"}");
            tampered.Content = new StringContent("{\"DisplayName\":\"Mallory\"}");
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(tampered)).StatusCode);

            var otherUri = UserClient.CreateSignedMessage(HttpMethod.Get, uri);
            otherUri.RequestUri = new Uri(uri + "?x=1");
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(otherUri)).StatusCode);

            // With the session forgotten, even a freshly signed, unchanged request is refused.
            Servers.ForgetSession();
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(UserClient.CreateSignedMessage(HttpMethod.Get, uri))).StatusCode);
        }

        [Fact]
        public async Task CallsFallBackWhenTheApiIsUnreachable()
        {
            var hostname = Common.Client.Api.Hostname;
            // Port 1 on localhost serves as a host where no API answers; each call below must
            // return its fallback value instead of throwing.
            Common.Client.Api.Hostname = "localhost:1";
            try
            {
                // The time falls back to the local clock, so it stays within five seconds of
                // DateTime.UtcNow.
                Assert.InRange(await UserClient.GetUTC(), DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
                Assert.Null(await UserClient.GetPublicIp());
                Assert.Null(await UserClient.RegisterAsync("eve@example.com", "password", "Eve"));
                Assert.False((await UserClient.UserLoginAsync("eve@example.com", "password")).isSuccess);
                Assert.False(await UserClient.LogoutAsync());
                Assert.Null(await UserClient.GetUserComputersAsync());
                Assert.Equal(Guid.Empty, await UserClient.CreateCustomization(new CentralizedAPI.Requests.CreateCustomizationRequest()));
                Assert.Equal("0.0.0.0", Product.LatestVersionAvailable);
            }
            finally
            {
                // Restoring the static host in finally keeps a failed assert from breaking every
                // later test in the collection.
                Common.Client.Api.Hostname = hostname;
            }
        }
    }
}
