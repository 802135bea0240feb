namespace Telbenix.Client
{
    /// <summary>
    /// Base address for backend requests. The BACKEND_HOST_ADDRESS environment variable, read on
    /// each use, replaces the fixed address.
    /// </summary>
    public class ClientBackendInfo
    {
        public static string hostAddress => System.Environment.GetEnvironmentVariable("BACKEND_HOST_ADDRESS") ?? "https://api.backend.example:8190/";
    }
}
