/*
 * Connection settings read by ApiHelper: server address, endpoint prefix and fallback, request and
 * token timeouts, and PData, whose integer value is sent as Product_Id and forms part of the token
 * passphrase.
 */
using Dll.Shared.norraRix.MobileApps.Constants;

namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class ApiConfig
    {
        public string apiServer { get; set; }
        public string apiEndpoint { get; set; }
        public string functionEndpoint { get; set; }
        public int timeOutInSeconds { get; set; }
        public int tokenTimeOutInMinutes { get; set; }
        public string productName { get; set; }
        public string functionName { get; set; }
        public string functionVersion { get; set; }
        public ProductData PData { get; set; }
    }
}
