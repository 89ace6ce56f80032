// Stand-in for the relay (stubs/): not product code. See RelayServerStub.
using System;
using System.Linq;
using System.Threading;

namespace RemoteSupport.Stubs
{
    public static class Program
    {
        /// <summary>
        /// Options: --port N (0 or none: a free one), --api https://HOST:PORT (where to report the
        /// sessions of closed rooms).
        /// </summary>
        public static void Main(string[] args)
        {
            string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

            var relay = RelayServerStub.Start(int.Parse(Option("--port") ?? "0"));
            relay.ApiBaseUrl = Option("--api");
            relay.Log = Console.WriteLine;
            Console.WriteLine($"Relay stand-in listening on localhost:{relay.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
