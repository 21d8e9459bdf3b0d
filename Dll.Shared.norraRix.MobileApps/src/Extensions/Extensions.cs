using Dll.Shared.norraRix.MobileApps.Models;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Net;
using System.Text;

namespace Dll.Shared.norraRix.MobileApps.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Redondea la medicion a pasos de 1/fases en la escala del dispositivo, para agrupar las tomas parecidas
        /// </summary>
        public static double RoundToDeviceRatio(this double value, int phases, double deviceRatio)
        {
            // With value 10.3, ratio 2 and phases 4: 10.3·2·4 = 82.4, which rounds to 82, and 82 /
            // 4 = 20.5. Halves round to even. A phases of 0 gives 0 / 0, which is NaN.
            return Math.Round(value * deviceRatio * phases) / phases;
        }

        public static double RoundToDeviceRatio(this float value, int phases, double deviceRatio)
        {
            return ((double)value).RoundToDeviceRatio(phases, deviceRatio);
        }

        /// <summary>
        /// Redondea al multiplo de roundUpValue mas cercano
        /// </summary>
        public static double RoundTo(this double value, int roundUpValue)
        {
            // 17 with a step of 5 gives 3.4, which rounds to 3, so the result is 15. Halves round
            // to even: 12.5 gives 2.5, which rounds to 2, so the result is 10. A step of 0 returns
            // the value unchanged.
            return roundUpValue == 0 ? value : Math.Round(value / roundUpValue) * roundUpValue;
        }

        /// <summary>
        /// Redondea al multiplo de roundUpValue; el estado falso queda en negativo para que ambos estados no se agrupen juntos
        /// </summary>
        public static double RoundTo(this double value, int roundUpValue, bool state)
        {
            double rounded = value.RoundTo(roundUpValue);
            // A value that rounds to 0 stays equal in both states (-0.0 equals 0.0), so zero
            // readings still group together.
            return state ? rounded : -rounded;
        }

        public static bool HasSuccessResult(this HttpStatusCode code)
        {
            // Only 2xx counts; redirects (3xx) are failures.
            return (int)code >= 200 && (int)code < 300;
        }

        /// <summary>
        /// Configuracion leida de un json; null si esta vacio o no es valido
        /// </summary>
        public static AppConfiguration GetAppConfigFromString(this string json)
        {
            try
            {
                // A JSON text of "null" also gives null.
                return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<AppConfiguration>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string EncodeString(this string text)
        {
            // null and "" both encode to "".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        public static string DecodeString(this string text)
        {
            try
            {
                // Invalid Base64 gives "" rather than an exception.
                return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? ""));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        public static ExpressionConfig GetExpressionConfig(this AppConfiguration appConfig, PhotoResultExpectedExpression expression)
        {
            switch (expression)
            {
                case PhotoResultExpectedExpression.LookUpDown: return appConfig.LookUpDownExpressionConfig;
                case PhotoResultExpectedExpression.LookLeftRight: return appConfig.LookLeftRightExpressionConfig;
                case PhotoResultExpectedExpression.TakeAPictureWhithAClosedEye: return appConfig.BlinkExpressionConfig;
                case PhotoResultExpectedExpression.TakeAPictureWhithAnOpenedMouth: return appConfig.SpellWordExpressionConfig;
                case PhotoResultExpectedExpression.TakeAPictureWhithASmile: return appConfig.SmileExpressionConfig;
                // Any value not listed here falls back to the None entry.
                default: return appConfig.NoneExpressionConfig;
            }
        }

        public static string GetExpressionsRequest(this AppConfiguration appConfig, PhotoResultExpectedExpression expression)
        {
            switch (expression)
            {
                case PhotoResultExpectedExpression.LookUpDown: return appConfig.LookUpDownExpressionRequest;
                case PhotoResultExpectedExpression.LookLeftRight: return appConfig.LookLeftRightExpressionRequest;
                case PhotoResultExpectedExpression.TakeAPictureWhithAClosedEye: return appConfig.BlinkExpressionRequest;
                case PhotoResultExpectedExpression.TakeAPictureWhithAnOpenedMouth: return appConfig.SpellWordExpressionRequest;
                case PhotoResultExpectedExpression.TakeAPictureWhithASmile: return appConfig.SmileExpressionRequest;
                default: return appConfig.NoneExpressionRequest;
            }
        }

        /// <summary>
        /// Valor de la columna en la primera fila; defaultValue si no hay fila, columna o valor
        /// </summary>
        public static T GetFromDB<T>(this DataTable table, string column, T defaultValue)
        {
            if (table == null || table.Rows.Count == 0 || !table.Columns.Contains(column) || table.Rows[0][column] == DBNull.Value)
            {
                return defaultValue;
            }
            // Convert.ChangeType is not wrapped: a value that cannot be converted to T throws
            // instead of returning defaultValue.
            return (T)Convert.ChangeType(table.Rows[0][column], typeof(T));
        }
    }
}
