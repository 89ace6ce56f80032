using System.Linq;
using Common.Client.Engines;
using Common.Client.Interfaces;

namespace Common.Client.Models
{
    public static partial class SharerInfoParamParser
    {
        /// <summary>
        /// specialParam is a whole block, braces included, such as {Environment|USERNAME}. On
        /// failure the result is empty, so the block is removed from the template.
        /// </summary>
        private static bool TryComputeSpecialParam(string specialParam, out string result, ISystemInfoHelper systemInfoHelper)
        {
            var parts = specialParam.Substring(1, specialParam.Length - 2).Split(delimiter);
            if (!SpecialParamEngine.TryCompute(parts[0], parts.Skip(1).ToArray(), systemInfoHelper, out result))
            {
                log.Debug($"Cannot compute special param {specialParam}");
                result = string.Empty;
                return false;
            }

            return true;
        }
    }
}
