namespace Common.Client
{
    /// <summary>
    /// Where the central API is. Hostname may carry a port ("host:port"); the host program sets it
    /// from its configuration or its /setapihostname argument.
    /// </summary>
    public static class Api
    {
        public static string Hostname { get; set; } = "localhost";

        public static string BaseUrl => GetBaseUrl(Hostname);

        public static string GetBaseUrl(string hostname)
        {
            return Product.Protocol + hostname;
        }
    }
}
