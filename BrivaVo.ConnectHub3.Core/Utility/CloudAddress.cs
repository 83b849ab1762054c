namespace BrivaVo.ConnectHub3.Core.Utility
{
    /// <summary>
    /// The one setting that points the cloud hosts the code names at another machine: when the
    /// environment variable CONNECTHUB_CLOUD_URL is set (e.g. "https://127.0.0.1:5443"), its scheme,
    /// host and port replace those of each address, keeping the path. Unset, addresses stay as
    /// written.
    /// </summary>
    public static class CloudAddress
    {
        public const string SETTING = "CONNECTHUB_CLOUD_URL";

        public static string Resolve(string address)
        {
            string setting = Environment.GetEnvironmentVariable(SETTING);
            if (string.IsNullOrEmpty(setting) || !Uri.TryCreate(setting, UriKind.Absolute, out Uri baseUri))
            {
                return address;
            }
            var uri = new Uri(address);
            return new UriBuilder(uri) { Scheme = baseUri.Scheme, Host = baseUri.Host, Port = baseUri.Port }.Uri.ToString();
        }
    }
}
