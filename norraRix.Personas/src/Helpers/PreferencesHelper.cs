/*
 * Typed getters and setters over a string key-value store. Each call builds a new IPreferences:
 * the secure one for the user, persisted data, certificate and ConfiguracionesFirmas, and the
 * plain one for API settings and the profile image. Objects are stored as JSON. Reads return null
 * on a missing value or any failure. API getters fall back to built-in defaults when unset.
 */
using norraRix.Personas.Interfaces.Imp;
using norraRix.Personas.Models;
using Newtonsoft.Json;

namespace norraRix.Personas.Helpers
{
    public static class PreferencesHelper
    {
        /// <summary>
        /// A fresh instance on every call, so this class holds no state and only the underlying
        /// store persists values.
        /// </summary>
        static Interfaces.IPreferences GetPreferences(bool secured)
        {
            if (secured)
                return new SecureEssentialsPreferences();
            return new EssentialsPreferences();
        }

        public static void Logout()
        {
            // Clears only the secure store. API settings and ProfileImage live in the plain store
            // and survive logout.
            GetPreferences(true).Clear();
        }

        /// <summary>
        /// Returns null both when nothing is stored and when reading or deserializing throws, so
        /// callers cannot tell a missing user from an unreadable one.
        /// </summary>
        public static User GetLoginUser()
        {
            try
            {
                var value = GetPreferences(true).Get("User");
                if (string.IsNullOrEmpty(value))
                    return null;

                return JsonConvert.DeserializeObject<User>(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null user is serialized as the JSON text "null", which GetLoginUser reads back as
        /// null.
        /// </summary>
        public static void SetLoginUser(User loginUser)
        {
            var json = JsonConvert.SerializeObject(loginUser);
            GetPreferences(true).Set("User", json);
        }

        public static string GetApiUrl()
        {
            var value = GetPreferences(false).Get("ApiUrl");
            // An unset or empty value yields the built-in base URL. The other API getters work the
            // same way with "1.0.0", "/api" and "/generic".
            return string.IsNullOrEmpty(value) ? "https://api.vendor.example/" : value;
        }

        public static void SetApiUrl(string varValue)
        {
            // Null or empty input is ignored, so a stored value can't be blanked here and the
            // getter's default only applies while nothing was ever stored. The other API setters
            // follow the same rule.
            if (!string.IsNullOrEmpty(varValue))
                GetPreferences(false).Set("ApiUrl", varValue);
        }

        public static string GetApiVersion()
        {
            var value = GetPreferences(false).Get("ApiVersion");
            return string.IsNullOrEmpty(value) ? "1.0.0" : value;
        }

        public static void SetApiVersion(string varValue)
        {
            if (!string.IsNullOrEmpty(varValue))
                GetPreferences(false).Set("ApiVersion", varValue);
        }

        public static string GetApiEndpoint()
        {
            var value = GetPreferences(false).Get("ApiEndpoint");
            return string.IsNullOrEmpty(value) ? "/api" : value;
        }

        public static void SetApiEndpoint(string varValue)
        {
            if (!string.IsNullOrEmpty(varValue))
                GetPreferences(false).Set("ApiEndpoint", varValue);
        }

        public static string GetApiFunctionEndpoint()
        {
            var value = GetPreferences(false).Get("ApiFunctionEndpoint");
            return string.IsNullOrEmpty(value) ? "/generic" : value;
        }

        public static void SetApiFunctionEndpoint(string varValue)
        {
            if (!string.IsNullOrEmpty(varValue))
                GetPreferences(false).Set("ApiFunctionEndpoint", varValue);
        }

        #region PersistedData

        /// <summary>
        /// The key is the type's simple Name, so it must match the type passed to SetPersistedData.
        /// Only the six listed types are deserialized: any other type returns null even if a value
        /// is stored under its name.
        /// </summary>
        public static PersistedData GetPersistedData(System.Type type)
        {
            try
            {
                var value = GetPreferences(true).Get(type.Name);
                if (string.IsNullOrEmpty(value))
                    return null;

                if (type == typeof(MensajesPersistedData))
                    return JsonConvert.DeserializeObject<MensajesPersistedData>(value);

                if (type == typeof(NovedadesPersistedData))
                    return JsonConvert.DeserializeObject<NovedadesPersistedData>(value);

                if (type == typeof(LicenciasPersistedData))
                    return JsonConvert.DeserializeObject<LicenciasPersistedData>(value);

                if (type == typeof(JustificacionesPersistedData))
                    return JsonConvert.DeserializeObject<JustificacionesPersistedData>(value);

                if (type == typeof(DocumentosPersistedData))
                    return JsonConvert.DeserializeObject<DocumentosPersistedData>(value);

                if (type == typeof(DocumentosForUploadPersistedData))
                    return JsonConvert.DeserializeObject<DocumentosForUploadPersistedData>(value);

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the object under type.Name, and that type alone decides the key. For example,
        /// saving with typeof(NovedadesPersistedData) is read back only by
        /// GetPersistedData(typeof(NovedadesPersistedData)).
        /// </summary>
        public static void SetPersistedData(System.Type type, PersistedData persistedData)
        {
            var json = JsonConvert.SerializeObject(persistedData);
            GetPreferences(true).Set(type.Name, json);
        }

        #endregion

        #region Certificado

        /// <summary>
        /// Secure JSON under the key "sCertificado". A missing value or a failed read gives null.
        /// </summary>
        public static jalmeRo._Objetos.sCertificado GetCertificado()
        {
            try
            {
                var value = GetPreferences(true).Get("sCertificado");
                if (string.IsNullOrEmpty(value))
                    return null;

                return JsonConvert.DeserializeObject<jalmeRo._Objetos.sCertificado>(value);
            }
            catch
            {
                return null;
            }
        }

        public static void SetCertificado(jalmeRo._Objetos.sCertificado certificado)
        {
            var json = JsonConvert.SerializeObject(certificado);
            GetPreferences(true).Set("sCertificado", json);
        }

        #endregion

        #region ProfileImage

        /// <summary>
        /// Kept in the plain store as a raw string rather than JSON, so it survives Logout. Any
        /// exception while reading gives null.
        /// </summary>
        public static string GetProfileImage()
        {
            try
            {
                return GetPreferences(false).Get("ProfileImage");
            }
            catch
            {
                return null;
            }
        }

        public static void SetProfileImage(string base64Image)
        {
            GetPreferences(false).Set("ProfileImage", base64Image);
        }

        #endregion

        #region ConfigurationsFirmas

        /// <summary>
        /// Secure JSON under "ConfiguracionesFirmas". A missing value or a failed read gives null.
        /// </summary>
        public static TB.Objects.ConfiguracionesFirmas GetConfiguracionesFirmas()
        {
            try
            {
                var value = GetPreferences(true).Get("ConfiguracionesFirmas");
                if (string.IsNullOrEmpty(value))
                    return null;

                return JsonConvert.DeserializeObject<TB.Objects.ConfiguracionesFirmas>(value);
            }
            catch
            {
                return null;
            }
        }

        public static void SetConfiguracionesFirmas(TB.Objects.ConfiguracionesFirmas configuracionesFirmas)
        {
            var json = JsonConvert.SerializeObject(configuracionesFirmas);
            GetPreferences(true).Set("ConfiguracionesFirmas", json);
        }

        #endregion

    }
}
