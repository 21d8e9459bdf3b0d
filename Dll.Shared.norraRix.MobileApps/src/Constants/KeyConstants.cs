using Amazon;
using System;

namespace Dll.Shared.norraRix.MobileApps.Constants
{
    /// <summary>
    /// Identificadores del producto y valores que apuntan la app a sus servicios. Cada valor sale de
    /// una variable de entorno; sin ella, el valor por defecto apunta a este equipo.
    /// </summary>
    public static class KeyConstants
    {
        public static readonly string aK = Setting("NORRARIX_AWS_ACCESS_KEY", "testing");
        public static readonly string sK = Setting("NORRARIX_AWS_SECRET_KEY", "testing");
        public static readonly RegionEndpoint Reg = RegionEndpoint.GetBySystemName(Setting("NORRARIX_AWS_REGION", "us-east-1"));

        /// <summary>
        /// Direccion del servicio S3; vacia = la de AWS
        /// </summary>
        public static readonly string S3ServiceUrl = Setting("NORRARIX_S3_URL", "http://127.0.0.1:5000");

        /// <summary>
        /// Carpeta del dispositivo: preferencias, archivos y camara
        /// </summary>
        public static readonly string DeviceFolder = Setting("NORRARIX_DEVICE_DIR", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norrarix-device"));

        public static readonly string internalProductsIdentifier = Setting("NORRARIX_PRODUCT_ID", "norraRix.Personas");
        public static readonly string internalProductsIdentifierV2 = Setting("NORRARIX_PRODUCT_ID_V2", "norraRix.Personas.V2");

        public static readonly string repositoryDomain = Setting("NORRARIX_SQL_SERVER", "127.0.0.1");
        public static readonly string repositoryDomainSign = Setting("NORRARIX_SQL_SERVER_SIGN", "127.0.0.1");
        public static readonly string validationCatalog = Setting("NORRARIX_SQL_VALIDATION_CATALOG", "norraRix_Validacion");
        public static readonly string validationKey = Setting("NORRARIX_SQL_VALIDATION_USER", "");
        public static readonly string validationSecret = Setting("NORRARIX_SQL_VALIDATION_PASSWORD", "");

        public const int CDSoftware_MobileApp = 1;
        public static readonly string CodCustomer = Setting("NORRARIX_CUSTOMER_CODE", "0");

        public static NSData.Data GetData()
        {
            return new NSData.Data(internalProductsIdentifier);
        }

        public static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
