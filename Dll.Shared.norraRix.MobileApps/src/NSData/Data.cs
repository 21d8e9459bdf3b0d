using Dll.Shared.norraRix.MobileApps.Constants;

namespace NSData
{
    /// <summary>
    /// Cuentas, buckets y carpetas de S3 de cada producto (iCounter, iSign, norraRix). Los valores
    /// salen de la configuracion (KeyConstants); las cuentas son las del S3 configurado.
    /// </summary>
    public class Data
    {
        private readonly string productKey;

        public Data(string productKey)
        {
            this.productKey = productKey;
        }

        /// <summary>
        /// The iC, iS and norraRix groups return the same access key, secret key and region from
        /// KeyConstants. Only the bucket and folder names differ between products.
        /// </summary>
        public string AWS_AK_iC() => KeyConstants.aK;
        public string AWS_SK_iC() => KeyConstants.sK;
        public string AWS_sRG_iC() => KeyConstants.Reg.SystemName;
        /// <summary>
        /// Each product's bucket is looked up under its own setting name, so changing one setting
        /// moves only that product's files.
        /// </summary>
        public string AWS_Bucket_iC() => KeyConstants.Setting("NORRARIX_BUCKET_IC", "norrarix-icounter");
        public string AWS_Bucket_Folder_iC() => "iCounter";
        public string AWS_Bucket_Folder_Docs() => "Documentos";

        public string AWS_AK_iS() => KeyConstants.aK;
        public string AWS_SK_iS() => KeyConstants.sK;
        public string AWS_sRG_iS() => KeyConstants.Reg.SystemName;
        public string AWS_Bucket_iS() => KeyConstants.Setting("NORRARIX_BUCKET_IS", "norrarix-isign");
        public string AWS_Bucket_Folder_iS() => "iSign";

        public string AWS_AK_norraRix() => KeyConstants.aK;
        public string AWS_SK_norraRix() => KeyConstants.sK;
        public string AWS_sRG_norraRix() => KeyConstants.Reg.SystemName;
        public string AWS_Bucket_norraRix() => KeyConstants.Setting("NORRARIX_BUCKET_NORRARIX", "norrarix-files");
        public string AWS_Bucket_Folder_norraRix() => "norraRix";
        public string AWS_Bucket_Folder_Nots_norraRix() => "Notificaciones";
        public string AWS_Bucket_Folder_Signs_norraRix() => "Firmas";
        /// <summary>
        /// These two return fixed file names with extension, unlike the folder getters above.
        /// </summary>
        public string Ruta_Firma_Empleado() => "FirmaEmpleado.json";
        public string Ruta_Firma_Empleado_Parent() => "FirmaEmpresa.json";
    }
}
