/*
 * Defines the access-info response, which has two status levels: an outer return_code, where 200
 * means success, and a nested Data result_code, where 1 means success and 2 means failure.
 */
namespace Telbenix.Client
{
    public class Response_GetAppAccessInfo
    {
        public int return_code;
        public string return_message = string.Empty;

        public class Data
        {
            public enum ResultCode
            {
                SUCCESS = 1,
                FAILED = 2,
            }

            public int result_code;
            public string result_message = string.Empty;
            public string access_host = string.Empty;
            /// <summary>
            /// The port is nullable, so a JSON null stays null instead of becoming 0; an absent
            /// field keeps the default 0.
            /// </summary>
            public int? access_port = 0;
        }

        public Data data = new();

        public enum ResultCode
        {
            SUCCESS = 200,
        }
    }
}
