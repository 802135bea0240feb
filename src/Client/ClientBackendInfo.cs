namespace Telbenix.Client
{
    /// <summary>
    /// Base address for backend requests.
    /// </summary>
    public class ClientBackendInfo
    {
        public static readonly string hostAddress = "https://api.backend.example:8190/";
    }
}
