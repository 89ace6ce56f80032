// Stand-in for the central API (stubs/): not product code. See ApiStub.
using System;
using System.Linq;

namespace RemoteSupport.Stubs
{
    public static class Program
    {
        /// <summary>
        /// Options: --port N (0 or none: a free one), --relay HOST:PORT (the nearest relay given
        /// to computers), --latest-version V, --minimum-version V, --admin-key KEY (a subscription
        /// key that gives administration mode), --sessions FILE (report sessions, JSON).
        /// </summary>
        public static void Main(string[] args)
        {
            string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

            var stub = ApiStub.StartAsync(int.Parse(Option("--port") ?? "0")).Result;
            if (Option("--relay") is string relay)
            {
                stub.Relays[relay.Split(':')[0]] = int.Parse(relay.Split(':')[1]);
            }

            stub.LatestVersion = Option("--latest-version") ?? stub.LatestVersion;
            stub.MinimumVersion = Option("--minimum-version") ?? stub.MinimumVersion;
            if (Option("--admin-key") is string adminKey)
            {
                stub.AdministrationKeys.Add(adminKey);
            }

            if (Option("--sessions") is string sessionsFile)
            {
                stub.LoadSessions(sessionsFile);
            }

            stub.Log = Console.WriteLine;
            Console.WriteLine($"Central API stand-in listening on https://{stub.Hostname}");
            stub.WaitForShutdownAsync().Wait();
        }
    }
}
