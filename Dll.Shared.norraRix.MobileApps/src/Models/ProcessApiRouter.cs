/*
 * Data holder with a single settable string property, base64Path.
 */
namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class ProcessApiRouter
    {
        public string base64Path { get; set; }
    }
}
