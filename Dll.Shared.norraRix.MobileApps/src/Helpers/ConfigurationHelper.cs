using Dll.Shared.norraRix.MobileApps.Constants;

namespace Dll.Shared.norraRix.MobileApps.Helpers
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Productos habilitados del usuario, como texto json ("" o "[]" = ninguno)
        /// </summary>
        public static string GetProducId()
        {
            return KeyConstants.Setting("NORRARIX_PRODUCT_IDS", "");
        }
    }
}
