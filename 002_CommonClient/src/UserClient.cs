/*
 * Wraps the central web API for the client: logging in as a user or as the machine, claiming and
 * describing this computer, managing the user's computers and folders, reports, password resets,
 * customizations and custom client downloads. Most calls build their request with
 * CreateSignedMessage, send it through the one shared HttpClient and deserialize the JSON reply
 * with Json.NET; most public methods log failures and return null, false, Guid.Empty or a fallback
 * value instead of throwing. The login methods store the returned SignatureKey and SignatureGuid
 * in GlobalSettings before claiming the computer, so later requests carry the new credentials.
 * Facts about the signed-in user and this computer live in static fields paired with two
 * ManualResetEvents: RefreshUserInfoAsync and GetCurrentComputerAsync set them, DisplayName and
 * the Wait methods block on them, and InitializeComputerAndUserInfo starts both loads in the
 * background.
 */
using CentralizedAPI.Models;
using CentralizedAPI.Reports;
using CentralizedAPI.Requests;
using CentralizedAPI.Responses;
using Common.Client.Extensions;
using Common.Client.Helpers;
using Common.Client.Models;
using Common.Client.Settings;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Common.Client
{
    /// <summary>
    /// Static, so every field below is shared by all callers in the process; nothing here locks
    /// userInfo, currentComputerInfo or the two flags, which are written from async continuations
    /// on whatever thread resumes them.
    /// </summary>
    public static class UserClient
    {
        /// <summary>
        /// Result of UserLoginAsync. isSuccess is true only when a login response came back and its
        /// keys were stored; error is filled only when an exception was caught, and its type holds
        /// the exception message, so a two-factor challenge reaches the caller as type "twofa".
        /// </summary>
        public class UserLoginAsyncResponse
        {
            public bool isSuccess { get; set; }
            public ExceptionResponse error { get; set; }
        }

        /// <summary>
        /// Blocks the calling thread for up to 5 seconds on each of the two load events, so a cold
        /// call can take about 10 seconds before it throws. Computer info is awaited first because
        /// the suffix comes from SharerCredentials.MyRemoteSupportId, which GetCurrentComputerAsync
        /// fills.
        /// </summary>
        public static string DisplayName
        {
            get
            {
                if (!WaitForCurrentComputerInfo(5))
                {
                    throw new ApplicationException("GetDisplayName: Cannot associate current computer as current computer info were not retrieved in a timely fashion");
                }
                if (!WaitForUserInfo(5))
                {
                    throw new ApplicationException("GetDisplayName: Unable to auto-connect from command line because user info were not retrieved in a timely fashion.");
                }

                // With display name "Support Desk" and id "123456789" this gives "Support Desk
                // (123456789)"; an empty or null display name falls back to the Windows account
                // name from Environment.UserName with the same suffix.
                if (!string.IsNullOrEmpty(userInfo.DisplayName))
                {
                    return $"{userInfo.DisplayName} ({SharerCredentials.MyRemoteSupportId})";
                }
                return $"{Environment.UserName} ({SharerCredentials.MyRemoteSupportId})";
            }
        }

        /// <summary>
        /// True only when all four conditions hold; the null check on userInfo keeps the IsAdmin
        /// read from throwing while user info has not been loaded yet.
        /// </summary>
        public static bool HasAccessToAdministrationConsole
        {
            get
            {
                return IsLoggedIn && IsAdministrationMode && userInfo != null && userInfo.IsAdmin;
            }
        }

        private static readonly ILog log = LogManager.GetLogger("UserClient");
        /// <summary>
        /// One HttpClient for every request in this class, created in the static constructor;
        /// sharing it reuses connections, and per-request headers go on each HttpRequestMessage
        /// rather than on the client.
        /// </summary>
        private static readonly HttpClient client;

        /// <summary>
        /// Only RefreshUserInfoAsync changes this, and it only ever sets it to true; logout and
        /// failed refreshes leave it as it was.
        /// </summary>
        public static bool IsLoggedIn { get; private set; } = false;
        /// <summary>
        /// Recomputed from the subscription version whenever user info is refreshed or changed; it
        /// selects the "/v2" routes in the registration, computer, folder and user-info methods.
        /// </summary>
        public static bool IsAdministrationMode { get; private set; } = false;
        /// <summary>
        /// Replaced wholesale by RefreshUserInfoAsync and ChangeUserInfoAsync; readers that need it
        /// loaded should wait with WaitForUserInfo first.
        /// </summary>
        public static ClientUserInfoResponse userInfo = null;
        /// <summary>
        /// Set by GetCurrentComputerAsync just before currentComputerInfoLoadedEvent is signalled.
        /// </summary>
        public static GetComputerResponse currentComputerInfo = null;

        public delegate void UserStatusChanged();
        /// <summary>
        /// Raised by RefreshUserInfoAsync only when the logged-in flag or the user name changes;
        /// invoked with ?. so an unset delegate is fine.
        /// </summary>
        public static UserStatusChanged OnUserStatusChanged;

        /// <summary>
        /// The three header names CreateSignedMessage adds together whenever a signature was
        /// produced.
        /// </summary>
        private static readonly string SignatureHeaderName = "X-SIGNATURE";
        private static readonly string SignatureGuidHeaderName = "X-SIGNATURE-GUID";
        private static readonly string TimestampHeaderName = "X-TIMESTAMP";

        /// <summary>
        /// Manual-reset events stay signalled until Reset, so once loaded, every later wait returns
        /// at once; each loader resets its event before fetching, so waiters block again while a
        /// new load runs.
        /// </summary>
        private static readonly ManualResetEvent userInfoLoadedEvent = new ManualResetEvent(false);
        private static readonly ManualResetEvent currentComputerInfoLoadedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Runs once before first use of the class, so the certificate callback and the HttpClient
        /// exist before any request is built.
        /// </summary>
        static UserClient()
        {
            // Appended to the process-wide ServicePointManager callback; it accepts a server
            // certificate only when the platform reported no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback +=
                (requestSender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

            var httpClientHandler = new HttpClientHandler();
            client = new HttpClient(httpClientHandler);
        }

        /// <summary>
        /// Returns true at once if user info is already loaded, otherwise waits up to the timeout
        /// on the calling thread. Seconds are turned into milliseconds, so 5 becomes a 5000 ms
        /// wait; values above 2147483 overflow the int product.
        /// </summary>
        public static bool WaitForUserInfo(int timeoutInSeconds)
        {
            log.Debug($"Waiting for user info to be retrieved (timeout: {timeoutInSeconds}s)");
            bool waitSucceeded = userInfoLoadedEvent.WaitOne(timeoutInSeconds * 1000);
            log.Debug(waitSucceeded
                ? "User info successfully retrieved"
                : "Failed to retrieve user info");
            return waitSucceeded;
        }

        /// <summary>
        /// Same wait as WaitForUserInfo but on the event GetCurrentComputerAsync sets after storing
        /// currentComputerInfo and the remote support id.
        /// </summary>
        public static bool WaitForCurrentComputerInfo(int timeoutInSeconds)
        {
            log.Debug($"Waiting for current computer info to be retrieved (timeout: {timeoutInSeconds}s)");
            bool waitSucceeded = currentComputerInfoLoadedEvent.WaitOne(timeoutInSeconds * 1000);
            log.Debug(waitSucceeded
                ? "Current computer info successfully retrieved"
                : "Failed to retrieve current computer info");
            return waitSucceeded;
        }

        /// <summary>
        /// Builds the request every signed call sends: the signature is computed over the method
        /// name, the full URI and the same body string that is later attached, so the body must not
        /// be changed after this call. GET callers pass no body.
        /// </summary>
        internal static HttpRequestMessage CreateSignedMessage(HttpMethod method, string uri, string serializedBodyContent = null)
        {
            string signature;
            string timestamp;
            // Failure is only logged; the message is still built and sent, just without signature
            // headers.
            if (!SignatureHelper.TryGenerateSignature(method.Method, uri, out signature, out timestamp, serializedBodyContent))
            {
                log.Error("Cannot generate signature");
            }

            var requestMessage = new HttpRequestMessage
            {
                Method = method,
                RequestUri = new Uri(uri),
                Headers =
                {
                    { HttpRequestHeader.Accept.ToString(), "application/json" }
                }
            };

            // The three headers go on together or not at all; the GUID header takes the current
            // GlobalSettings.SignatureGuid, so it reflects whatever the last login stored.
            if (!string.IsNullOrEmpty(signature))
            {
                requestMessage.Headers.Add(SignatureGuidHeaderName, GlobalSettings.SignatureGuid.ToString());
                requestMessage.Headers.Add(SignatureHeaderName, signature);
                requestMessage.Headers.Add(TimestampHeaderName, timestamp);
            }

            // A null or empty body leaves the request without content; otherwise the JSON string
            // replaces StringContent's default text/plain type with application/json.
            if (!string.IsNullOrEmpty(serializedBodyContent))
            {
                requestMessage.Content = new StringContent(serializedBodyContent);
                requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            return requestMessage;
        }

        /// <summary>
        /// Machine login: GET {BaseUrl}/login/{MachineId}, signed like other calls. Unlike most
        /// methods here it lets HTTP and parse errors throw; MachineLoginAsync catches them.
        /// </summary>
        public static async Task<LoginResponse> GetMachineUserSignatureKeyAsync()
        {
            string machineId = GlobalSettings.MachineId;
            string uri = string.Concat(Api.BaseUrl, "/login/", machineId);

            var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
            var responseMessage = await client.SendAsync(requestMessage);
            responseMessage.EnsureSuccessStatusCode();

            var responseString = await responseMessage.Content.ReadAsStringAsync();
            var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseString);

            return loginResponse;
        }


        /// <summary>
        /// Posts the credentials, plus the optional two-factor code and secret, as a LoginRequest.
        /// Throws on any failure, including the two-factor case, so callers must catch;
        /// UserLoginAsync does.
        /// </summary>
        public static async Task<LoginResponse> GetLoginResponseAsync(string username, string password, string code = null, string secret = null)
        {
            var loginRequest = new LoginRequest()
            {
                UserName = username,
                Password = password,
                Code = code,
                Secret = secret
            };

            var uri = Api.BaseUrl + "/login";
            var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(loginRequest));
            var responseMessage = await client.SendAsync(requestMessage);

            // A 302 Found is turned into an exception whose message is exactly "twofa";
            // UserLoginAsync and its callers match on that text, so it must stay in step with
            // them.
            if (responseMessage.StatusCode == System.Net.HttpStatusCode.Found)
            {
                throw new Exception("twofa");
            }

            responseMessage.EnsureSuccessStatusCode();

            var responseString = await responseMessage.Content.ReadAsStringAsync();
            var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseString);

            return loginResponse;
        }

        /// <summary>
        /// Never throws: any exception, including the "twofa" signal, ends up in result.error. A
        /// null login response leaves isSuccess false with no error.
        /// </summary>
        public static async Task<UserLoginAsyncResponse> UserLoginAsync(string username, string password, string code = null, string secret = null)
        {
            var result = new UserLoginAsyncResponse();

            try
            {
                var loginResponse = await GetLoginResponseAsync(username, password, code, secret);

                if (loginResponse != null)
                {
                    // Keys are stored before the claim so the claim request already carries the
                    // new SignatureGuid header.
                    GlobalSettings.SignatureKey = loginResponse.SignatureKey;
                    GlobalSettings.SignatureGuid = loginResponse.SignatureGuid;

                    // The claim's own boolean result is ignored; a failed claim is logged inside
                    // ClaimCurrentComputerAsync and login still counts as successful.
                    await ClaimCurrentComputerAsync();

                    result.isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                result.error = new ExceptionResponse()
                {
                    type = ex.Message
                };

                // The two-factor case is an expected prompt, not an error, so only other messages
                // are logged.
                if (ex.Message != "twofa")
                {
                    log.Error("An error occurred while logging in", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null only when sending, reading or parsing throws; a non-success status still
        /// returns whatever error body the server sent.
        /// </summary>
        public static async Task<ExceptionResponse> GetUserExistsResponseAsync(string username, string password)
        {
            ExceptionResponse userExistsResponse = null;

            try
            {
                var userExistsRequest = new LoginRequest()
                {
                    UserName = username,
                    Password = password
                };

                var uri = Api.BaseUrl + "/userexists";
                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(userExistsRequest));
                var responseMessage = await client.SendAsync(requestMessage);

                // The body is read before the status check so that an error payload from the
                // server is still returned to the caller. EnsureSuccessStatusCode then only adds a
                // log entry, and userExistsResponse keeps the parsed body.
                var responseString = await responseMessage.Content.ReadAsStringAsync();
                userExistsResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseString);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred", ex);
            }

            return userExistsResponse;
        }

        /// <summary>
        /// Returns the parsed reply body even on a non-success status because parsing happens
        /// before EnsureSuccessStatusCode; null means the send or parse itself failed.
        /// </summary>
        public static async Task<ExceptionResponse> RegisterAsync(string username, string password, string displayName, string subscriptionKey = null)
        {
            ExceptionResponse registerResponse = null;

            try
            {
                // A null subscription key is sent as an empty string rather than omitted from the
                // JSON.
                var registerRequest = new RegisterRequest()
                {
                    UserName = username,
                    Password = password,
                    DisplayName = displayName,
                    SubscriptionKey = subscriptionKey ?? string.Empty
                };
                var uri = Api.BaseUrl + "/register";

                // In administration mode the same request body goes to the v2 route instead.
                if (IsAdministrationMode)
                {
                    uri = Api.BaseUrl + "/register/v2";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(registerRequest));
                var responseMessage = await client.SendAsync(requestMessage);

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                registerResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseString);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while registering user", ex);
            }

            return registerResponse;
        }

        /// <summary>
        /// Used by RefreshUserInfoAsync when the server answers 401. True only when a key was
        /// received and stored; the follow-up claim's result does not affect it.
        /// </summary>
        public static async Task<bool> MachineLoginAsync()
        {
            bool isSuccess = false;

            try
            {
                var loginResponse = await GetMachineUserSignatureKeyAsync();

                if (loginResponse != null)
                {
                    GlobalSettings.SignatureKey = loginResponse.SignatureKey;
                    GlobalSettings.SignatureGuid = loginResponse.SignatureGuid;

                    await ClaimCurrentComputerAsync();

                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while logging in", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Only tells the server; IsLoggedIn, userInfo and the stored signature settings are left
        /// unchanged here.
        /// </summary>
        public static async Task<bool> LogoutAsync()
        {
            bool isSuccess = false;

            try
            {
                var uri = Api.BaseUrl + "/logout";
                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                isSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while logging out user", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Claims this machine for the current signed-in identity; called right after both kinds of
        /// login.
        /// </summary>
        public static async Task<bool> ClaimCurrentComputerAsync()
        {
            bool isSuccess = false;

            try
            {
                // With MachineId "abc" the URI is {BaseUrl}/computer/abc/claim.
                var uri = Api.BaseUrl + "/computer/" + GlobalSettings.MachineId + "/claim";

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                isSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while claiming current computer", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Reports the unattended-access setting for the given remote support id; any failure
        /// returns false.
        /// </summary>
        public static async Task<bool> NotifyUnattendedEnabledAsync(string remoteSupportId, bool isEnabled)
        {
            bool isSuccess = false;

            try
            {
                // The bool is written by interpolation, so true becomes "isenabled=True" and false
                // "isenabled=False".
                var uri = $"{Api.BaseUrl}/computer/{remoteSupportId}/notifyunattendedenabled?isenabled={isEnabled}";

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                isSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while notifying unattended computer status", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Returns null on any failure, including a non-success status.
        /// </summary>
        public static async Task<GetRelayResponse> GetComputerRelayAsync(string remoteSupportId)
        {
            GetRelayResponse getRelayResponse = null;

            try
            {
                var uri = Api.BaseUrl + "/computer/" + remoteSupportId + "/relay";

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                getRelayResponse = JsonConvert.DeserializeObject<GetRelayResponse>(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred getting computer relay", ex);
            }

            return getRelayResponse;
        }

        /// <summary>
        /// Fetches this computer's record by MachineId and the caller-supplied hashed fingerprint,
        /// then publishes it to currentComputerInfo and SharerCredentials.MyRemoteSupportId, which
        /// DisplayName depends on.
        /// </summary>
        public static async Task<GetComputerResponse> GetCurrentComputerAsync(string hashedFingerprint)
        {
            GetComputerResponse responseComputer = null;

            try
            {
                // Reset first so waiters block until this fetch completes; if any step below
                // throws, the event stays reset and WaitForCurrentComputerInfo times out.
                currentComputerInfoLoadedEvent.Reset();
                var uri = Api.BaseUrl + "/computer/" + GlobalSettings.MachineId + "/" + hashedFingerprint;

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                responseComputer = JsonConvert.DeserializeObject<GetComputerResponse>(responseString);
                currentComputerInfo = responseComputer;
                // A body of "null" deserializes to null and this line then throws;
                // currentComputerInfo has already been set to null by then, and the event is not
                // set.
                SharerCredentials.MyRemoteSupportId = responseComputer.RemoteSupportId;
                currentComputerInfoLoadedEvent.Set();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving current computer", ex);
            }

            return responseComputer;
        }

        /// <summary>
        /// Sends this machine's MAC addresses for Wake-on-LAN to the same "wol-info" route
        /// UpdateCurrentComputerWolEnabledAsync uses; this payload sets only MacAddresses.
        /// </summary>
        public static async Task<GetComputerResponse> UpdateCurrentComputerAddressesAsync()
        {
            GetComputerResponse responseComputer = null;

            try
            {
                // Joins addresses with semicolons, so ["A1", "B2", "C3"] becomes "A1;B2;C3".
                // Aggregate without a seed throws on an empty list, so a machine with no addresses
                // sends nothing and returns null.
                string macAddresses = WakeOnLanHelper.GetMacAddresses().Aggregate((first, second) => first + ";" + second);
                string wakeOnLanInfo = JsonConvert.SerializeObject(new WakeOnLanInfos
                {
                    MacAddresses = macAddresses
                });

                var uri = Api.BaseUrl + "/computer/" + GlobalSettings.MachineId + "/wol-info";
                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, wakeOnLanInfo);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                responseComputer = JsonConvert.DeserializeObject<GetComputerResponse>(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving current computer", ex);
            }

            return responseComputer;
        }

        /// <summary>
        /// Posts only the IsEnabled flag to the wol-info route; returns true only after a success
        /// status.
        /// </summary>
        public static async Task<bool> UpdateCurrentComputerWolEnabledAsync(bool isWakeOnLanEnabled)
        {
            try
            {
                string wakeOnLanInfo = JsonConvert.SerializeObject(new WakeOnLanInfos
                {
                    IsEnabled = isWakeOnLanEnabled
                });

                var uri = Api.BaseUrl + "/computer/" + GlobalSettings.MachineId + "/wol-info";
                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, wakeOnLanInfo);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving current computer", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the user's computers and folders, or null on any failure; administration mode
        /// switches to the v2 route.
        /// </summary>
        public static async Task<UserComputersAndFoldersResponse> GetUserComputersAsync()
        {
            UserComputersAndFoldersResponse result = null;

            try
            {
                // Get from old url if user is not an administrator
                var uri = Api.BaseUrl + "/usercomputers";

                // Else it is an administrator and must get AccountInfoV2
                if (IsAdministrationMode)
                {
                    uri = Api.BaseUrl + "/usercomputers/v2";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<UserComputersAndFoldersResponse>(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving computers and folders", ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes the signed-in user's account on the server; local state such as userInfo and
        /// IsLoggedIn is not touched.
        /// </summary>
        public static async Task<bool> DeleteUserAsync()
        {
            var result = false;

            try
            {
                var uri = Api.BaseUrl + "/user/delete";

                var requestMessage = CreateSignedMessage(HttpMethod.Delete, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                log.Error("An error occurred while deleting user", ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes one saved computer by id; the id goes straight into the path, on the v2 path in
        /// administration mode.
        /// </summary>
        public static async Task<bool> DeleteUserComputerAsync(int userComputerId)
        {
            var result = false;

            try
            {
                // Use old url if user is not an administrator
                var uri = $"{Api.BaseUrl}/usercomputer/{userComputerId}";

                // Else user is an administrator and must use the new one
                if (IsAdministrationMode)
                {
                    uri = $"{Api.BaseUrl}/usercomputer/v2/{userComputerId}";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Delete, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                log.Error("An error occurred while deleting computer", ex);
            }

            return result;
        }

        /// <summary>
        /// The same POST serves add and edit; the server's reply is returned, or null on failure.
        /// </summary>
        public static async Task<UserComputerResponse> AddOrEditUserComputerAsync(UserComputerResponse accountComputerResponse)
        {
            UserComputerResponse result = null;

            try
            {
                // Use old url if user is not an administrator
                var uri = Api.BaseUrl + "/usercomputer";

                // Else user is an administrator and must use the new one
                if (IsAdministrationMode)
                {
                    uri = Api.BaseUrl + "/usercomputer/v2";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(accountComputerResponse));
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();
                var responseString = await responseMessage.Content.ReadAsStringAsync();

                result = JsonConvert.DeserializeObject<UserComputerResponse>(responseString);

            }
            catch (Exception ex)
            {
                log.Error("An error occurred while adding computer", ex);
            }

            return result;
        }

        /// <summary>
        /// Loads the current user into userInfo, retrying once through a machine login if the
        /// stored signature is rejected, then updates IsLoggedIn and IsAdministrationMode and
        /// signals waiters. Errors are logged, not thrown.
        /// </summary>
        public static async Task RefreshUserInfoAsync()
        {
            try
            {
                // Reset before the fetch; the early return after a failed machine login and any
                // exception both leave the event reset, so WaitForUserInfo and DisplayName time
                // out.
                userInfoLoadedEvent.Reset();
                // Snapshot of the previous state, taken before userInfo is replaced, so the change
                // check at the end can compare old and new.
                string previousUsername = userInfo?.UserName ?? string.Empty;
                bool isCurrentLoggedIn = IsLoggedIn;

                var uri = Api.BaseUrl + "/userinfo";
                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                // On 401 the machine key is refreshed and the request sent once more; a fresh
                // message is built because an HttpRequestMessage cannot be sent twice and the
                // signature must be recomputed. A second 401 falls through to
                // EnsureSuccessStatusCode and the catch.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Server says we are not authorized
                    var machineAuthSuccess = await MachineLoginAsync();
                    if (!machineAuthSuccess)
                    {
                        log.Error("Cannot log in as a machine user");
                        IsAdministrationMode = false;
                        return;
                    }

                    // We just updated the machine login !
                    responseMessage = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                }
                responseMessage.EnsureSuccessStatusCode();
                var responseString = await responseMessage.Content.ReadAsStringAsync();

                userInfo = JsonConvert.DeserializeObject<ClientUserInfoResponse>(responseString);

                IsLoggedIn = true;
                // Only subscription versions above 1 turn on administration mode: Version 2 gives
                // true, Version 1 or a missing subscription gives false.
                IsAdministrationMode = userInfo != null && userInfo.Subscription != null && userInfo.Subscription.Version > 1;

                // Signalled after userInfo and the flags are set, so a thread released by
                // WaitForUserInfo sees the new values.
                userInfoLoadedEvent.Set();

                // Null user names count as empty strings, so going from no user ("") to
                // "user@site" raises the event, while a refresh returning the same name while
                // already logged in does not.
                if ((isCurrentLoggedIn != IsLoggedIn) || !previousUsername.Equals(userInfo?.UserName ?? string.Empty))
                {
                    OnUserStatusChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting current user info", ex);
            }
        }

        /// <summary>
        /// Sends edited user info and replaces userInfo with the server's reply. Unlike
        /// RefreshUserInfoAsync, IsLoggedIn is not touched and OnUserStatusChanged is not raised.
        /// </summary>
        public static async Task<bool> ChangeUserInfoAsync(ClientUserInfoResponse clientUserInfoResponse)
        {
            try
            {
                // Waiters block while the change is in flight; the finally below sets the event
                // again on every path, so a failure leaves the previous userInfo readable rather
                // than blocking waiters.
                userInfoLoadedEvent.Reset();
                //old url 
                var uri = Api.BaseUrl + "/userinfo";

                // For advanced users:
                // new url uses AccountInfoV2 as a parameter
                if (IsAdministrationMode)
                {
                    uri = Api.BaseUrl + "/userinfo/v2";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(clientUserInfoResponse));
                var responseMessage = await client.SendAsync(requestMessage);

                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                userInfo = JsonConvert.DeserializeObject<ClientUserInfoResponse>(responseString);

                // Administration mode is recomputed from the reply, so a change of subscription
                // takes effect for later v2 route choices.
                IsAdministrationMode = userInfo != null && userInfo.Subscription != null && userInfo.Subscription.Version > 1;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while setting current user info", ex);
                return false;
            }
            finally
            {
                // Runs before the catch's return false reaches the caller, so the event is set on
                // success and failure alike.
                userInfoLoadedEvent.Set();
            }
            return true;
        }

        /// <summary>
        /// Fetches a summary report by name; the optional dates are used only for the report named
        /// "custom" and are ignored for every other name.
        /// </summary>
        public static async Task<SumUpReportResponse> GetSumUpReport(string reportName, DateTime? fromDate = null, DateTime? toDate = null)
        {
            SumUpReportResponse result = null;

            try
            {
                var uri = Api.BaseUrl + "/report/" + reportName;
                if ("custom".Equals(reportName))
                {
                    var queryString = HttpUtility.ParseQueryString(string.Empty);
                    if (fromDate.HasValue)
                    {
                        // Dates travel as DateTime.Ticks, the count of 100-nanosecond intervals
                        // since DateTime.MinValue, written as a decimal integer; the Kind of the
                        // DateTime is not sent.
                        queryString.Add("from", fromDate.Value.Ticks.ToString());
                    }
                    if (toDate.HasValue)
                    {
                        queryString.Add("to", toDate.Value.Ticks.ToString());
                    }

                    // The collection from ParseQueryString renders as "from=...&to=..."; with
                    // neither date set no "?" is appended.
                    if (queryString.Count > 0)
                    {
                        uri += $"?{queryString.ToString()}";
                    }
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();
                var responseString = await responseMessage.Content.ReadAsStringAsync();

                result = JsonConvert.DeserializeObject<SumUpReportResponse>(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting sum up report", ex);
            }

            return result;
        }

        /// <summary>
        /// Detailed session list for the optional range, encoded as ticks the same way as in
        /// GetSumUpReport but for any call; null on failure.
        /// </summary>
        public static async Task<List<DetailedSession>> GetReport(DateTime? fromDate = null, DateTime? toDate = null)
        {
            List<DetailedSession> result = null;

            try
            {
                var uri = Api.BaseUrl + "/report";

                var queryString = System.Web.HttpUtility.ParseQueryString(string.Empty);
                if (fromDate.HasValue)
                {
                    queryString.Add("from", fromDate.Value.Ticks.ToString());
                }
                if (toDate.HasValue)
                {
                    queryString.Add("to", toDate.Value.Ticks.ToString());
                }
                if (queryString.Count > 0)
                {
                    uri += $"?{queryString.ToString()}";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<List<DetailedSession>>(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting sum up report", ex);
            }

            return result;
        }

        /// <summary>
        /// Posts a new comment for the session; with the default empty string the request carries
        /// an empty comment.
        /// </summary>
        public static async Task<bool> ChangeSessionComment(int sessionId, string comment = "")
        {
            try
            {
                var uri = $"{Api.BaseUrl}/report/{sessionId}";
                var changeSessionComment = JsonConvert.SerializeObject(new ChangeSessionCommentRequest { Comment = comment });

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, changeSessionComment);
                var responseMessage = await client.SendAsync(requestMessage);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while changing session [id: {sessionId}] comment", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the server to start a password reset for the user name and returns its reply body,
        /// even on a non-success status; null only when the call or parse throws.
        /// </summary>
        public static async Task<ExceptionResponse> CreateResetPasswordToken(string username)
        {
            ExceptionResponse exceptionResponse = null;

            try
            {
                // The user name is URL-encoded so characters such as "+" or "&" survive in the
                // query string.
                var uri = Api.BaseUrl + "/resetpassword?username=" + System.Web.HttpUtility.UrlEncode(username);

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                exceptionResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseString);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to create a reset password token [for username: " + username + "]", ex);
            }

            return exceptionResponse;
        }

        /// <summary>
        /// Completes a reset with the token and new password, returning the server's reply body in
        /// the same way as CreateResetPasswordToken.
        /// </summary>
        public static async Task<ExceptionResponse> ResetPassword(string password, string token)
        {
            ExceptionResponse exceptionResponse = null;

            try
            {
                var uri = Api.BaseUrl + "/resetpassword";

                var resetPasswordRequest = new ResetPasswordRequest()
                {
                    Token = token,
                    Password = password
                };
                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(resetPasswordRequest));
                var responseMessage = await client.SendAsync(requestMessage);

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                exceptionResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseString);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to reset password using token", ex);
            }

            return exceptionResponse;
        }

        /// <summary>
        /// Guid.Empty means no customization and returns null with no request. The call uses
        /// client.GetAsync directly, so it has no signature headers and no explicit Accept header.
        /// </summary>
        public static async Task<CustomizationInfo> GetCustomizationInfos(Guid customizationId,
                                                                          string apiHostname = null)
        {
            CustomizationInfo customizationInfo = null;
            if (Guid.Empty.Equals(customizationId))
            {
                return null;
            }

            try
            {
                var uri = $"{Api.BaseUrl ?? ""}" +
                          $"/customization/{customizationId}";

                // A non-empty hostname replaces the configured base URL with the one
                // Api.GetBaseUrl builds for that host.
                if (!string.IsNullOrEmpty(apiHostname))
                {
                    uri = $"{Api.GetBaseUrl(apiHostname) ?? ""}" +
                          $"/customization/{customizationId}";
                }
                // Written to the console as well as relying on the log, as is the error in the
                // catch below.
                Console.WriteLine($"Get Customization URI: {uri}");

                var responseMessage = await client.GetAsync(uri);

                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                customizationInfo = JsonConvert.DeserializeObject<CustomizationInfo>(responseString);

            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting customization", ex);
                Console.WriteLine($"An error occurred while retrieving customization: {ex.Message}");
            }

            return customizationInfo;
        }

        /// <summary>
        /// Downloads raw bytes from a path relative to Api.BaseUrl, unsigned; "logos/a.png" becomes
        /// {BaseUrl}/logos/a.png, so a leading slash in localUrl would double it. Null on failure.
        /// </summary>
        public static async Task<byte[]> GetCustomizedLogo(string localUrl)
        {
            byte[] customizedLogoContent = null;

            try
            {
                var uri = $"{Api.BaseUrl}/{localUrl}";

                var responseMessage = await client.GetAsync(uri);
                responseMessage.EnsureSuccessStatusCode();

                using (var stream = await responseMessage.Content.ReadAsStreamAsync())
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    customizedLogoContent = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting customization logo content", ex);
            }

            return customizedLogoContent;
        }

        /// <summary>
        /// Returns the new customization's id, or Guid.Empty on any failure, which is also the
        /// value GetCustomizationInfos treats as no customization.
        /// </summary>
        public static async Task<Guid> CreateCustomization(CreateCustomizationRequest createCustomizationRequest,
                                                           string apiHostname = null)
        {
            Guid responseGuid = Guid.Empty;
            try
            {
                var uri = $"{Api.BaseUrl ?? ""}/customization";

                if (!string.IsNullOrEmpty(apiHostname))
                {
                    uri = $"{Api.GetBaseUrl(apiHostname) ?? ""}/customization";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(createCustomizationRequest));
                var responseMessage = await client.SendAsync(requestMessage);

                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                // The reply body must be bare GUID text that Guid.Parse accepts; anything else
                // throws FormatException, is caught, and Guid.Empty is returned.
                responseGuid = Guid.Parse(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to create customization", ex);
            }

            return responseGuid;
        }

        /// <summary>
        /// Add and edit share one POST; administration mode switches to the v2 route. Null on
        /// failure.
        /// </summary>
        public static async Task<UserComputerFolderResponse> AddOrEditUserComputerFolder(
            UserComputerFolderResponse userComputerfolderResponse)
        {
            UserComputerFolderResponse result = null;
            try
            {
                var uri = Api.BaseUrl + "/usercomputerfolder";

                // For advanced users:
                // new url uses AccountInfoV2 as a parameter
                if (IsAdministrationMode)
                {
                    uri = Api.BaseUrl + "/usercomputerfolder/v2";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(userComputerfolderResponse));
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();

                result = JsonConvert.DeserializeObject<UserComputerFolderResponse>(responseString);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to add or edit a folder", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the server's reply body even on a non-success status, in the same way as the
        /// reset-password calls.
        /// </summary>
        public static async Task<ExceptionResponse> DeleteUserComputerFolder(int userComputerFolderId, bool deleteRecursively = false)
        {
            ExceptionResponse exceptionResponse = null;

            try
            {
                var uri = $"{Api.BaseUrl}/usercomputerfolder/{userComputerFolderId}?deleterecursively={deleteRecursively}";

                // The v2 URL carries no deleterecursively parameter, so in administration mode the
                // flag only affects the log message.
                if (IsAdministrationMode)
                {
                    uri = $"{Api.BaseUrl}/usercomputerfolder/v2/{userComputerFolderId}";
                }

                var requestMessage = CreateSignedMessage(HttpMethod.Delete, uri);
                var responseMessage = await client.SendAsync(requestMessage);

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                exceptionResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseString);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while trying to delete {(deleteRecursively ? "RECURSIVELY" : "")} user computer folder [id: {userComputerFolderId}]", ex);
            }

            return exceptionResponse;
        }

        /// <summary>
        /// Looks up a single saved computer by remote support id; this route has no v2 variant.
        /// </summary>
        public static async Task<UserComputerResponse> GetUserComputerAsync(string remoteSupportId)
        {
            UserComputerResponse result = null;

            try
            {
                var uri = Api.BaseUrl + "/usercomputers/" + remoteSupportId;

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                var responseString = await responseMessage.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<UserComputerResponse>(responseString);
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while getting computer with remote support ID: {remoteSupportId}", ex);
            }

            return result;
        }

        /// <summary>
        /// Reads the caller's public address from the X-Real-IP header of the reply; null when the
        /// call fails, the header is missing or its first value does not parse.
        /// </summary>
        public static async Task<System.Net.IPAddress> GetPublicIp()
        {
            System.Net.IPAddress result = null;

            try
            {
                var uri = Api.BaseUrl + "/public-ip";

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                responseMessage.EnsureSuccessStatusCode();

                System.Collections.Generic.IEnumerable<string> headerValues;
                // TryParse sets result to null when it fails, so an unparsable header still
                // returns null.
                if (responseMessage.Headers.TryGetValues("X-Real-IP", out headerValues)
                    && IPAddress.TryParse(headerValues.First(), out result))
                {
                    log.Debug($"Public IP address retrieved: {result.ToString()}");
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving public IP address", ex);
            }

            return result;
        }

        /// <summary>
        /// Starts from the local clock's UtcNow, so any failure or a missing X-UTC header silently
        /// returns local time instead of server time.
        /// </summary>
        public static async Task<DateTime> GetUTC()
        {
            DateTime dateTime = DateTime.UtcNow;
            try
            {
                var uri = Api.BaseUrl + "/utc";

                var requestMessage = CreateSignedMessage(HttpMethod.Get, uri);
                // ConfigureAwait(false) lets the rest of this method continue on a pool thread
                // instead of the caller's synchronization context.
                var responseMessage = await client.SendAsync(requestMessage).ConfigureAwait(false);
                responseMessage.EnsureSuccessStatusCode();

                System.Collections.Generic.IEnumerable<string> headerValues;
                if (responseMessage.Headers.TryGetValues("X-UTC", out headerValues))
                {
                    // DateTime.Parse uses the current culture; a value with an offset or "Z" comes
                    // back as local time, and one without is treated as local, and ToUniversalTime
                    // converts both to UTC.
                    dateTime = DateTime.Parse(headerValues.First()).ToUniversalTime();
                    log.Debug($"UTC retrieved: {dateTime.ToString()}");
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving UTC from API", ex);
            }

            return dateTime;
        }

        /// <summary>
        /// Returns right away: the user and computer loads run in the background, and callers that
        /// need their results wait on WaitForUserInfo or WaitForCurrentComputerInfo.
        /// </summary>
        public static void InitializeComputerAndUserInfo(string hashedFingerprint, int screenWidth, int screenHeight)
        {
            // The machine id is created once and kept in GlobalSettings; later calls reuse it, and
            // every computer route and the machine login embed it.
            if (string.IsNullOrEmpty(GlobalSettings.MachineId))
            {
                // A 64-length value from Password.Generate.
                GlobalSettings.MachineId = Password.Generate(64, false, true, true, false, false, false, false, false);
            }

            Task.Run(async () =>
            {
                var updateAndClaim = RefreshUserInfoAsync();
                // ContinueWith runs the computer fetch after the user refresh ends whether it
                // succeeded or failed, so computer info can still load when user info does not.
                await updateAndClaim.ContinueWith(_ => GetCurrentComputerAsync(hashedFingerprint));
            });

            // Runs on the calling thread at once, without waiting for the background loads.
            VideoSettings.Init(screenWidth, screenHeight);
        }

        /// <summary>
        /// Builds the download URL: the enum member's name lower-cased (a member named Linux gives
        /// "linux"), the hostname and product name URL-encoded, and a null customization id written
        /// as Guid.Empty's text; default empty strings give empty query values.
        /// </summary>
        public static string GetCustomClientUrl(
            OperatingSystemName operatingSystem,
            string productName = "",
            string apiHostname = "",
            Guid? customizationId = null)
        {
            // Enum.GetName returns null for a value with no named member, and ToLowerInvariant
            // then throws; GetCustomClient catches that and returns null.
            var os = Enum.GetName(typeof(OperatingSystemName), operatingSystem).ToLowerInvariant();
            var apiHost = HttpUtility.UrlEncode(apiHostname);
            var prodName = HttpUtility.UrlEncode(productName);
            var customId = customizationId == null ? Guid.Empty : customizationId.Value;
            return $"{Api.BaseUrl}/client/{os}/custom?apihostname={apiHost}&productname={prodName}&customizationid={customId}";
        }

        /// <summary>
        /// Downloads the client binary from the URL above with an unsigned GET and buffers the
        /// whole body in memory; null on failure.
        /// </summary>
        public static async Task<byte[]> GetCustomClient(OperatingSystemName operatingSystem,
                                                         string productName = "",
                                                         string apiHostname = "",
                                                         Guid? customizationId = null)
        {
            byte[] customClient = null;

            try
            {
                var uri = GetCustomClientUrl(operatingSystem, productName, apiHostname, customizationId);

                var responseMessage = await client.GetAsync(uri);
                responseMessage.EnsureSuccessStatusCode();

                using (var stream = await responseMessage.Content.ReadAsStreamAsync())
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    customClient = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while customized client content", ex);
            }

            return customClient;
        }

        /// <summary>
        /// Posts a note for the id given in the path to the Freshdesk integration route; false on
        /// any failure, true only after a success status.
        /// </summary>
        public static async Task<bool> AddFreshdeskNote(AddHelpdeskNoteRequest freshdeskNoteRequest, int ticketId)
        {
            try
            {
                var uri = $"{Api.BaseUrl}/integration/freshdesk/addnote/{ticketId}";
                var freshDeskNoteJson = JsonConvert.SerializeObject(freshdeskNoteRequest);

                var requestMessage = CreateSignedMessage(HttpMethod.Post, uri, freshDeskNoteJson);
                var responseMessage = await client.SendAsync(requestMessage);

                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while adding freshdesk note for ticket id: {ticketId}].", ex);
                return false;
            }

            return true;
        }
    }
}
