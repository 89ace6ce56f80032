// Stand-in for the central API (stubs/): not product code. It does, in memory, the work of every
// route that UserClient and Product call, over HTTPS on localhost, and checks the request
// signatures the way SignatureHelper makes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CentralizedAPI.Models;
using CentralizedAPI.Reports;
using CentralizedAPI.Requests;
using CentralizedAPI.Responses;
using Common.Client.Models;
using Common.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace RemoteSupport.Stubs
{
    public class ApiStub : IAsyncDisposable
    {
        private class User
        {
            public int Id;
            public string UserName;
            public string Password;
            public string DisplayName;
            public bool IsAdmin;
            public ClientSubscriptionResponse Subscription;
            public string SecondFactorCode;
        }

        private class Session
        {
            public Guid Guid;
            public string Key;
            public User User;
            public string MachineId;
        }

        private class Computer
        {
            public string MachineId;
            public string RemoteSupportId;
            public User Owner;
            public bool IsUnattendedEnabled;
            public WakeOnLanInfos WakeOnLan = new WakeOnLanInfos { IsEnabled = false };
            public DateTime CreatedAt = DateTime.UtcNow;
        }

        private readonly object state = new object();
        private readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
        private readonly Dictionary<string, Computer> computers = new Dictionary<string, Computer>();
        private readonly List<UserComputerResponse> userComputers = new List<UserComputerResponse>();
        private readonly Dictionary<int, (User Owner, UserComputerFolderResponse Folder)> folders = new Dictionary<int, (User, UserComputerFolderResponse)>();
        private readonly Dictionary<string, User> resetTokens = new Dictionary<string, User>();
        private readonly List<DetailedSession> reportSessions = new List<DetailedSession>();
        private readonly Dictionary<Guid, (CustomizationInfo Info, byte[] Logo)> customizations = new Dictionary<Guid, (CustomizationInfo, byte[])>();
        private int nextId = 1;
        private WebApplication app;

        public int Port { get; private set; }
        public string Hostname => $"localhost:{Port}";

        /// <summary>
        /// The relays given to computers as their nearest ones (host name and port).
        /// </summary>
        public Dictionary<string, int> Relays { get; } = new Dictionary<string, int>();
        public string LatestVersion { get; set; } = "1.0.0.0";
        public string MinimumVersion { get; set; } = "1.0.0.0";

        /// <summary>
        /// How far the server's clock is ahead of this machine's.
        /// </summary>
        public TimeSpan ClockOffset { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Subscription keys that give administration mode (a version 2 subscription).
        /// </summary>
        public HashSet<string> AdministrationKeys { get; } = new HashSet<string>();

        /// <summary>
        /// The client every download starts from: a PE32 file whose certificate table holds the
        /// customization blob's place.
        /// </summary>
        public byte[] BaseClient { get; set; } = CreateBaseClient();

        public List<(int TicketId, AddHelpdeskNoteRequest Note)> HelpdeskNotes { get; } = new List<(int, AddHelpdeskNoteRequest)>();
        public Action<string> Log { get; set; }

        public static async Task<ApiStub> StartAsync(int port = 0)
        {
            var stub = new ApiStub();
            var certificate = LocalCertificate.CreateForLocalhost();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
            stub.app = builder.Build();
            stub.app.Use(stub.Authenticate);
            stub.MapRoutes(stub.app);
            await stub.app.StartAsync();
            var address = stub.app.Services.GetService(typeof(IServer)) is IServer server
                ? server.Features.Get<IServerAddressesFeature>().Addresses.First()
                : throw new InvalidOperationException("No server");
            stub.Port = new Uri(address).Port;
            return stub;
        }

        /// <summary>
        /// Completes when the application shuts down (TERM or Ctrl+C).
        /// </summary>
        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        /// <summary>
        /// Asks for a second factor when this user signs in.
        /// </summary>
        public void SetSecondFactor(string userName, string code)
        {
            lock (state)
            {
                users[userName].SecondFactorCode = code;
            }
        }

        /// <summary>
        /// The reset password token last sent to a user, as the mail would carry it.
        /// </summary>
        public string GetResetToken(string userName)
        {
            lock (state)
            {
                return resetTokens.Where(kvp => kvp.Value.UserName == userName).Select(kvp => kvp.Key).LastOrDefault();
            }
        }

        public void LoadSessions(string filePath)
        {
            foreach (var session in JsonConvert.DeserializeObject<List<DetailedSession>>(File.ReadAllText(filePath)))
            {
                AddSession(session);
            }
        }

        public void AddSession(DetailedSession session)
        {
            lock (state)
            {
                session.Id = nextId++;
                reportSessions.Add(session);
            }
        }

        private static readonly string[] OpenRoutes = { "/register", "/userexists", "/login", "/resetpassword", "/public-ip", "/utc", "/relay/sessions" };

        private static bool IsOpen(HttpRequest request)
        {
            var path = request.Path.Value ?? string.Empty;
            return (OpenRoutes.Any(route => path == route || path.StartsWith(route + "/")) && path != "/register/v2")
                   || (HttpMethods.IsGet(request.Method) && (path.StartsWith("/customization/") || path.StartsWith("/client/")));
        }

        /// <summary>
        /// Every route but the open ones needs X-SIGNATURE-GUID, X-TIMESTAMP and X-SIGNATURE: the
        /// base64 HMAC-SHA256, keyed with the session's key, of "METHOD\nURI\nTIMESTAMP\nBODY".
        /// </summary>
        private async Task Authenticate(HttpContext context, Func<Task> next)
        {
            context.Request.EnableBuffering();
            string body;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 1024, true))
            {
                body = await reader.ReadToEndAsync();
            }

            context.Request.Body.Position = 0;
            context.Items["body"] = body;
            Log?.Invoke($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
            if (IsOpen(context.Request))
            {
                await next();
                return;
            }

            var headers = context.Request.Headers;
            Session session = null;
            if (Guid.TryParse(headers["X-SIGNATURE-GUID"], out var guid))
            {
                lock (state)
                {
                    sessions.TryGetValue(guid, out session);
                }
            }

            var uri = $"{context.Request.Scheme}://{context.Request.Host}{context.Features.Get<IHttpRequestFeature>().RawTarget}";
            var content = string.Join("\n", context.Request.Method, uri, headers["X-TIMESTAMP"].ToString(), body);
            if (session == null || !FixedTimeEquals(Sign(session.Key, content), headers["X-SIGNATURE"].ToString()))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            context.Items["session"] = session;
            await next();
        }

        private static string Sign(string key, string content)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
        }

        private static bool FixedTimeEquals(string expected, string given)
        {
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given ?? string.Empty));
        }

        private static T Body<T>(HttpContext context) => JsonConvert.DeserializeObject<T>((string)context.Items["body"]);
        private static Session SessionOf(HttpContext context) => (Session)context.Items["session"];
        private static IResult Json(object value, int statusCode = 200) => Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, statusCode);
        private static IResult Error(string type, int statusCode) => Json(new ExceptionResponse { type = type }, statusCode);
        private static readonly IResult Ok = Json(new ExceptionResponse { type = string.Empty });

        private Session NewSession(User user, string machineId)
        {
            var session = new Session { Guid = Guid.NewGuid(), Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), User = user, MachineId = machineId };
            sessions[session.Guid] = session;
            return session;
        }

        private Computer GetOrCreateComputer(string machineId)
        {
            if (!computers.TryGetValue(machineId, out var computer))
            {
                string remoteSupportId;
                do
                {
                    remoteSupportId = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
                }
                while (computers.Values.Any(c => c.RemoteSupportId == remoteSupportId));

                computer = computers[machineId] = new Computer { MachineId = machineId, RemoteSupportId = remoteSupportId };
            }

            return computer;
        }

        private GetComputerResponse ToResponse(Computer computer) => new GetComputerResponse
        {
            RemoteSupportId = computer.RemoteSupportId,
            NearestRelays = new Dictionary<string, int>(Relays),
            TrialStartedAt = computer.CreatedAt
        };

        private ClientUserInfoResponse ToResponse(User user) => user == null
            ? new ClientUserInfoResponse { UserName = string.Empty, DisplayName = string.Empty }
            : new ClientUserInfoResponse { UserName = user.UserName, DisplayName = user.DisplayName, IsAdmin = user.IsAdmin, Subscription = user.Subscription };

        private static bool IsAdministrator(Session session) => session.User?.Subscription?.Version > 1 && session.User.IsAdmin;

        private IResult Locked(Func<IResult> handler)
        {
            lock (state)
            {
                return handler();
            }
        }

        private void MapRoutes(WebApplication web)
        {
            // Account
            web.MapPost("/register", (HttpContext c) => Locked(() => Register(Body<RegisterRequest>(c), null)));
            web.MapPost("/register/v2", (HttpContext c) => Locked(() => IsAdministrator(SessionOf(c))
                ? Register(Body<RegisterRequest>(c), SessionOf(c).User)
                : Error("Forbidden", StatusCodes.Status403Forbidden)));
            web.MapPost("/userexists", (HttpContext c) => Locked(() => users.ContainsKey(Body<LoginRequest>(c).UserName ?? string.Empty)
                ? Error("UserExists", StatusCodes.Status200OK)
                : Error("UserNotFound", StatusCodes.Status404NotFound)));
            web.MapPost("/login", (HttpContext c) => Locked(() => Login(Body<LoginRequest>(c))));
            web.MapGet("/login/{machineId}", (string machineId) => Locked(() =>
            {
                var computer = GetOrCreateComputer(machineId);
                var session = NewSession(computer.Owner, machineId);
                return Json(new LoginResponse { SignatureGuid = session.Guid, SignatureKey = session.Key });
            }));
            web.MapGet("/logout", (HttpContext c) => Locked(() =>
            {
                var session = SessionOf(c);
                sessions.Remove(session.Guid);
                if (session.MachineId != null && computers.TryGetValue(session.MachineId, out var computer) && computer.Owner == session.User)
                {
                    computer.Owner = null;
                }

                return Ok;
            }));
            web.MapGet("/userinfo", (HttpContext c) => Locked(() => Json(ToResponse(SessionOf(c).User))));
            web.MapPost("/userinfo", (HttpContext c) => Locked(() => ChangeUserInfo(SessionOf(c), Body<ClientUserInfoResponse>(c), false)));
            web.MapPost("/userinfo/v2", (HttpContext c) => Locked(() => ChangeUserInfo(SessionOf(c), Body<ClientUserInfoResponse>(c), true)));
            web.MapDelete("/user/delete", (HttpContext c) => Locked(() => DeleteUser(SessionOf(c).User)));
            web.MapGet("/resetpassword", (string username) => Locked(() =>
            {
                if (username == null || !users.TryGetValue(username, out var user))
                {
                    return Error("UserNotFound", StatusCodes.Status404NotFound);
                }

                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                resetTokens[token] = user;
                Log?.Invoke($"Reset password token for {username}: {token}");
                return Ok;
            }));
            web.MapPost("/resetpassword", (HttpContext c) => Locked(() =>
            {
                var request = Body<ResetPasswordRequest>(c);
                if (request.Token == null || string.IsNullOrEmpty(request.Password) || !resetTokens.Remove(request.Token, out var user))
                {
                    return Error("InvalidToken", StatusCodes.Status400BadRequest);
                }

                user.Password = request.Password;
                return Ok;
            }));

            // Computers
            web.MapGet("/computer/{machineId}/claim", (HttpContext c, string machineId) => Locked(() =>
            {
                var session = SessionOf(c);
                if (session.User == null)
                {
                    return Error("NotLoggedIn", StatusCodes.Status403Forbidden);
                }

                GetOrCreateComputer(machineId).Owner = session.User;
                session.MachineId = machineId;
                return Ok;
            }));
            web.MapGet("/computer/{remoteSupportId}/relay", (string remoteSupportId) => Locked(() =>
            {
                var computer = computers.Values.FirstOrDefault(x => x.RemoteSupportId == remoteSupportId);
                if (computer == null || Relays.Count == 0)
                {
                    return Error("ComputerNotFound", StatusCodes.Status404NotFound);
                }

                var relay = Relays.First();
                return Json(new GetRelayResponse { RemoteSupportId = remoteSupportId, Hostname = relay.Key, Port = relay.Value });
            }));
            web.MapGet("/computer/{remoteSupportId}/notifyunattendedenabled", (string remoteSupportId, bool isEnabled) => Locked(() =>
            {
                var computer = computers.Values.FirstOrDefault(x => x.RemoteSupportId == remoteSupportId);
                if (computer == null)
                {
                    return Error("ComputerNotFound", StatusCodes.Status404NotFound);
                }

                computer.IsUnattendedEnabled = isEnabled;
                foreach (var userComputer in userComputers.Where(x => x.RemoteSupportId == remoteSupportId))
                {
                    userComputer.IsUnattendedEnabled = isEnabled;
                }

                return Ok;
            }));
            web.MapPost("/computer/{machineId}/wol-info", (HttpContext c, string machineId) => Locked(() =>
            {
                var infos = Body<WakeOnLanInfos>(c);
                var computer = GetOrCreateComputer(machineId);
                // The client sends either its addresses or the switch, never both.
                if (infos.MacAddresses != null)
                {
                    computer.WakeOnLan.MacAddresses = infos.MacAddresses;
                    computer.WakeOnLan.IpAddress = c.Connection.RemoteIpAddress?.MapToIPv4().ToString();
                }
                else
                {
                    computer.WakeOnLan.IsEnabled = infos.IsEnabled;
                }
                foreach (var userComputer in userComputers.Where(x => x.RemoteSupportId == computer.RemoteSupportId))
                {
                    userComputer.IsWakeOnLanEnabled = computer.WakeOnLan.IsEnabled;
                    userComputer.LastMacAddresses = computer.WakeOnLan.MacAddresses;
                    userComputer.LastIpv4Address = computer.WakeOnLan.IpAddress;
                }

                return Json(ToResponse(computer));
            }));
            web.MapGet("/computer/{machineId}/{hashedFingerprint}", (string machineId) => Locked(() => Json(ToResponse(GetOrCreateComputer(machineId)))));

            // Address book
            foreach (var version in new[] { "", "/v2" })
            {
                bool administration = version == "/v2";
                web.MapGet("/usercomputers" + version, (HttpContext c) => Locked(() => Administered(c, administration, user => Json(new UserComputersAndFoldersResponse
                {
                    UserComputers = userComputers.Where(x => x.UserId == user.Id).Select(Refreshed).ToList(),
                    UserComputerFolders = folders.Values.Where(f => f.Owner == user).Select(f => f.Folder).ToList()
                }))));
                web.MapPost("/usercomputer" + version, (HttpContext c) => Locked(() => Administered(c, administration, user => AddOrEditComputer(user, Body<UserComputerResponse>(c)))));
                web.MapDelete("/usercomputer" + version + "/{id:int}", (HttpContext c, int id) => Locked(() => Administered(c, administration,
                    user => userComputers.RemoveAll(x => x.UserComputerId == id && x.UserId == user.Id) > 0 ? Ok : Error("ComputerNotFound", StatusCodes.Status404NotFound))));
                web.MapPost("/usercomputerfolder" + version, (HttpContext c) => Locked(() => Administered(c, administration, user => AddOrEditFolder(user, Body<UserComputerFolderResponse>(c)))));
                web.MapDelete("/usercomputerfolder" + version + "/{id:int}", (HttpContext c, int id, bool? deleteRecursively) => Locked(() => Administered(c, administration,
                    user => DeleteFolder(user, id, deleteRecursively ?? administration))));
            }

            web.MapGet("/usercomputers/{remoteSupportId}", (HttpContext c, string remoteSupportId) => Locked(() => Administered(c, false, user =>
            {
                var userComputer = userComputers.FirstOrDefault(x => x.UserId == user.Id && x.RemoteSupportId == remoteSupportId);
                return userComputer == null ? Error("ComputerNotFound", StatusCodes.Status404NotFound) : Json(Refreshed(userComputer));
            })));

            // Network
            web.MapGet("/public-ip", (HttpContext c) =>
            {
                c.Response.Headers["X-Real-IP"] = c.Connection.RemoteIpAddress?.MapToIPv4().ToString();
                return Results.Ok();
            });
            web.MapGet("/utc", (HttpContext c) =>
            {
                c.Response.Headers["X-UTC"] = (DateTime.UtcNow + ClockOffset).ToString("o");
                return Results.Ok();
            });

            // Reports
            web.MapGet("/report/{reportName}", (HttpContext c, string reportName, long? from, long? to) => Locked(() => Administered(c, false, user =>
            {
                if (!SumUpReportName.IsValidName(reportName))
                {
                    return Error("InvalidReportName", StatusCodes.Status400BadRequest);
                }

                var end = reportName == SumUpReportName.Custom && to.HasValue ? new DateTime(to.Value, DateTimeKind.Utc) : DateTime.UtcNow;
                var start = reportName == SumUpReportName.Last7Days ? end.AddDays(-7)
                    : reportName == SumUpReportName.Last30Days ? end.AddDays(-30)
                    : from.HasValue ? new DateTime(from.Value, DateTimeKind.Utc) : DateTime.MinValue;
                var selected = SessionsOf(user, start, end).ToList();
                return Json(new SumUpReportResponse { StartDate = start, EndDate = end, TotalMinutes = selected.Sum(s => s.Duration), TotalSessions = selected.Count });
            })));
            web.MapGet("/report", (HttpContext c, long? from, long? to) => Locked(() => Administered(c, false, user =>
            {
                var end = to.HasValue ? new DateTime(to.Value, DateTimeKind.Utc) : DateTime.UtcNow;
                var start = from.HasValue ? new DateTime(from.Value, DateTimeKind.Utc) : end.AddDays(-30);
                return Json(SessionsOf(user, start, end).ToList());
            })));
            web.MapPost("/report/{sessionId:int}", (HttpContext c, int sessionId) => Locked(() => Administered(c, false, user =>
            {
                var session = SessionsOf(user, DateTime.MinValue, DateTime.MaxValue).FirstOrDefault(s => s.Id == sessionId);
                if (session == null)
                {
                    return Error("SessionNotFound", StatusCodes.Status404NotFound);
                }

                session.Comment = Body<ChangeSessionCommentRequest>(c).Comment;
                return Ok;
            })));
            web.MapPost("/relay/sessions", (HttpContext c) =>
            {
                AddSession(Body<DetailedSession>(c));
                return Results.Ok();
            });

            // Branding
            web.MapPost("/customization", (HttpContext c) => Locked(() =>
            {
                var request = Body<CreateCustomizationRequest>(c);
                if (request?.CustomizationInfo == null)
                {
                    return Error("InvalidRequest", StatusCodes.Status400BadRequest);
                }

                var id = Guid.NewGuid();
                byte[] logo = null;
                if (!string.IsNullOrEmpty(request.LogoContent))
                {
                    logo = Convert.FromBase64String(request.LogoContent);
                    request.CustomizationInfo.LogoUrl = $"customization/{id}/logo{request.LogoExtension}";
                }

                customizations[id] = (request.CustomizationInfo, logo);
                return Results.Text(id.ToString());
            }));
            web.MapGet("/customization/{id:guid}", (Guid id) => Locked(() =>
                customizations.TryGetValue(id, out var customization) ? Json(customization.Info) : Error("CustomizationNotFound", StatusCodes.Status404NotFound)));
            web.MapGet("/customization/{id:guid}/{file}", (Guid id, string file) => Locked(() =>
                customizations.TryGetValue(id, out var customization) && customization.Logo != null && customization.Info.LogoUrl.EndsWith("/" + file)
                    ? Results.Bytes(customization.Logo, "application/octet-stream")
                    : Results.NotFound()));

            // Clients
            web.MapGet("/client/{os}/version", () => Results.Text(LatestVersion));
            web.MapGet("/client/android/version/minimum", () => Results.Text(MinimumVersion));
            web.MapGet("/client/{os}", () => Results.Bytes(BaseClient, "application/octet-stream"));
            web.MapGet("/client/{os}/custom", (string apiHostname, Guid customizationId) => Locked(() =>
            {
                if (!customizations.ContainsKey(customizationId))
                {
                    return Error("CustomizationNotFound", StatusCodes.Status404NotFound);
                }

                var blob = new BlobInfos { CustomizationId = customizationId, ApiHostname = apiHostname ?? string.Empty };
                return Results.Bytes(WriteBlob(BaseClient, JsonConvert.SerializeObject(blob)), "application/octet-stream");
            }));

            // Helpdesk
            web.MapPost("/integration/freshdesk/addnote/{ticketId:int}", (HttpContext c, int ticketId) => Locked(() =>
            {
                HelpdeskNotes.Add((ticketId, Body<AddHelpdeskNoteRequest>(c)));
                return Ok;
            }));
        }

        private IResult Register(RegisterRequest request, User administrator)
        {
            if (string.IsNullOrEmpty(request?.UserName) || string.IsNullOrEmpty(request.Password))
            {
                return Error("InvalidRequest", StatusCodes.Status400BadRequest);
            }

            if (users.ContainsKey(request.UserName))
            {
                return Error("UserAlreadyExists", StatusCodes.Status409Conflict);
            }

            var isAdministrator = administrator == null && AdministrationKeys.Contains(request.SubscriptionKey ?? string.Empty);
            users[request.UserName] = new User
            {
                Id = nextId++,
                UserName = request.UserName,
                Password = request.Password,
                DisplayName = request.DisplayName,
                IsAdmin = isAdministrator,
                Subscription = administrator?.Subscription ?? new ClientSubscriptionResponse
                {
                    Version = isAdministrator ? 2 : 1,
                    Key = request.SubscriptionKey ?? string.Empty,
                    Users = 1
                }
            };
            return Ok;
        }

        private IResult Login(LoginRequest request)
        {
            if (request?.UserName == null || !users.TryGetValue(request.UserName, out var user) || user.Password != request.Password)
            {
                return Error("InvalidCredentials", StatusCodes.Status401Unauthorized);
            }

            if (user.SecondFactorCode != null && request.Code == null)
            {
                return Results.StatusCode(StatusCodes.Status302Found);
            }

            if (user.SecondFactorCode != null && request.Code != user.SecondFactorCode)
            {
                return Error("InvalidCode", StatusCodes.Status401Unauthorized);
            }

            var session = NewSession(user, null);
            return Json(new LoginResponse { SignatureGuid = session.Guid, SignatureKey = session.Key });
        }

        private IResult ChangeUserInfo(Session session, ClientUserInfoResponse request, bool administration)
        {
            if (session.User == null || (administration && !IsAdministrator(session)))
            {
                return Error("Forbidden", StatusCodes.Status403Forbidden);
            }

            session.User.DisplayName = request.DisplayName;
            return Json(ToResponse(session.User));
        }

        private IResult DeleteUser(User user)
        {
            if (user == null)
            {
                return Error("NotLoggedIn", StatusCodes.Status403Forbidden);
            }

            users.Remove(user.UserName);
            foreach (var session in sessions.Values.Where(s => s.User == user).ToList())
            {
                sessions.Remove(session.Guid);
            }

            foreach (var computer in computers.Values.Where(c => c.Owner == user))
            {
                computer.Owner = null;
            }

            userComputers.RemoveAll(x => x.UserId == user.Id);
            foreach (var folder in folders.Where(f => f.Value.Owner == user).ToList())
            {
                folders.Remove(folder.Key);
            }

            return Ok;
        }

        /// <summary>
        /// Runs handler for the signed-in user; the v2 routes are for administrators only.
        /// </summary>
        private IResult Administered(HttpContext context, bool administration, Func<User, IResult> handler)
        {
            var session = SessionOf(context);
            if (session.User == null || (administration && !IsAdministrator(session)))
            {
                return Error("Forbidden", StatusCodes.Status403Forbidden);
            }

            return handler(session.User);
        }

        private UserComputerResponse Refreshed(UserComputerResponse userComputer)
        {
            userComputer.FolderName = folders.TryGetValue(userComputer.FolderId, out var folder) ? folder.Folder.Name : null;
            return userComputer;
        }

        private IResult AddOrEditComputer(User user, UserComputerResponse request)
        {
            var computer = computers.Values.FirstOrDefault(c => c.RemoteSupportId == request.RemoteSupportId);
            if (request.FolderId != 0 && !(folders.TryGetValue(request.FolderId, out var folder) && folder.Owner == user))
            {
                return Error("FolderNotFound", StatusCodes.Status404NotFound);
            }

            var userComputer = new UserComputerResponse(request)
            {
                UserId = user.Id,
                OwnerEmail = user.UserName,
                ComputerId = computer == null ? 0 : computers.Keys.ToList().IndexOf(computer.MachineId) + 1,
                IsUnattendedEnabled = computer?.IsUnattendedEnabled ?? false,
                IsWakeOnLanEnabled = computer?.WakeOnLan.IsEnabled ?? false,
                LastMacAddresses = computer?.WakeOnLan.MacAddresses,
                LastIpv4Address = computer?.WakeOnLan.IpAddress
            };
            if (request.UserComputerId == 0)
            {
                userComputer.UserComputerId = nextId++;
            }
            else if (userComputers.RemoveAll(x => x.UserComputerId == request.UserComputerId && x.UserId == user.Id) == 0)
            {
                return Error("ComputerNotFound", StatusCodes.Status404NotFound);
            }

            userComputers.Add(userComputer);
            return Json(Refreshed(userComputer));
        }

        private IResult AddOrEditFolder(User user, UserComputerFolderResponse request)
        {
            if (string.IsNullOrEmpty(request?.Name))
            {
                return Error("InvalidRequest", StatusCodes.Status400BadRequest);
            }

            if (request.Id == 0)
            {
                request.Id = nextId++;
            }
            else if (!(folders.TryGetValue(request.Id, out var existing) && existing.Owner == user))
            {
                return Error("FolderNotFound", StatusCodes.Status404NotFound);
            }

            folders[request.Id] = (user, request);
            return Json(request);
        }

        private IResult DeleteFolder(User user, int id, bool deleteRecursively)
        {
            if (!(folders.TryGetValue(id, out var folder) && folder.Owner == user))
            {
                return Error("FolderNotFound", StatusCodes.Status404NotFound);
            }

            if (userComputers.Any(x => x.FolderId == id) && !deleteRecursively)
            {
                return Error("FolderNotEmpty", StatusCodes.Status409Conflict);
            }

            userComputers.RemoveAll(x => x.FolderId == id);
            folders.Remove(id);
            return Ok;
        }

        /// <summary>
        /// The sessions, started between start and end, of the user's computers or in which the
        /// user took part.
        /// </summary>
        private IEnumerable<DetailedSession> SessionsOf(User user, DateTime start, DateTime end)
        {
            var ownComputers = computers.Values.Where(c => c.Owner == user).Select(c => c.RemoteSupportId).ToList();
            return reportSessions.Where(s => s.StartedAt >= start && s.StartedAt <= end
                                             && (ownComputers.Contains(s.RemoteSupportId) || s.ParticipantConnections.Any(p => p.UserId == user.Id)));
        }

        private const string BeginBlobDelimiter = "---BEGIN_BLOB---";
        private const string EndBlobDelimiter = "---END_BLOB---";

        /// <summary>
        /// A copy of client with json written, zero-padded, between the blob delimiters.
        /// </summary>
        private static byte[] WriteBlob(byte[] client, string json)
        {
            var copy = (byte[])client.Clone();
            var text = Encoding.ASCII.GetString(copy);
            var start = text.IndexOf(BeginBlobDelimiter, StringComparison.Ordinal) + BeginBlobDelimiter.Length;
            var end = text.IndexOf(EndBlobDelimiter, start, StringComparison.Ordinal);
            var blob = Encoding.ASCII.GetBytes(json);
            Array.Clear(copy, start, end - start);
            Buffer.BlockCopy(blob, 0, copy, start, Math.Min(blob.Length, end - start - 1));
            return copy;
        }

        /// <summary>
        /// A PE32 file with no sections whose certificate table, at the end of the file, holds
        /// the blob delimiters with 994 bytes between them.
        /// </summary>
        public static byte[] CreateBaseClient()
        {
            const int peHeader = 0x40, optionalHeaderSize = 224;
            const int certificateTable = peHeader + 4 + 20 + optionalHeaderSize;
            var certificateContent = Encoding.ASCII.GetBytes(BeginBlobDelimiter + new string('\0', 994) + EndBlobDelimiter);
            var certificateLength = (8 + certificateContent.Length + 7) / 8 * 8;
            var file = new byte[certificateTable + certificateLength];
            file[0] = (byte)'M';
            file[1] = (byte)'Z';
            BitConverter.GetBytes(peHeader).CopyTo(file, 0x3C);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(file, peHeader);
            BitConverter.GetBytes((ushort)0x14C).CopyTo(file, peHeader + 4);
            BitConverter.GetBytes((ushort)optionalHeaderSize).CopyTo(file, peHeader + 4 + 16);
            BitConverter.GetBytes((ushort)0x0102).CopyTo(file, peHeader + 4 + 18);
            BitConverter.GetBytes((ushort)0x10B).CopyTo(file, peHeader + 24);
            BitConverter.GetBytes(16).CopyTo(file, peHeader + 24 + 92);
            BitConverter.GetBytes(certificateTable).CopyTo(file, peHeader + 24 + 128);
            BitConverter.GetBytes(certificateLength).CopyTo(file, peHeader + 24 + 132);
            BitConverter.GetBytes(certificateLength).CopyTo(file, certificateTable);
            BitConverter.GetBytes((ushort)0x0200).CopyTo(file, certificateTable + 4);
            BitConverter.GetBytes((ushort)0x0002).CopyTo(file, certificateTable + 6);
            certificateContent.CopyTo(file, certificateTable + 8);
            return file;
        }
    }
}
