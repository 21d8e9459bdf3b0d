/*
 * Response envelope with function name, version, request id, HTTP status code, message and
 * processing time; its strings default to empty rather than null.
 */
using System;
using System.Net;

namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class LambdaReturnMessage
    {
        public string Funcion { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        public HttpStatusCode Code { get; set; }
        public string Message { get; set; } = string.Empty;
        public long ProcessTime { get; set; }
    }
}
