using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Client.Helpers
{
    /// <summary>
    /// Offset of the central API's clock from the local one, taken on first use and every ten
    /// minutes after.
    /// </summary>
    public static class NetworkTimeHelper
    {
        public static double TimeOffsetInMs { get; private set; }

        private static readonly Timer SynchronizeTimer = new Timer(_ => _ = Synchronize(), null, TimeSpan.Zero, TimeSpan.FromMinutes(10));

        internal static async Task Synchronize()
        {
            var localTime = DateTime.UtcNow;
            var serverTime = await UserClient.GetUTC().ConfigureAwait(false);
            TimeOffsetInMs = (serverTime - localTime).TotalMilliseconds;
        }
    }
}
