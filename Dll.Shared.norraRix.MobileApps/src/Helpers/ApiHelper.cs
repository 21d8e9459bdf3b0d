/*
 * Sends HTTP requests to one configured API server. Most calls return the response status paired
 * with the body as reformatted JSON. GetGenericAsync instead converts the body to a DataSet,
 * DataTable, long or string, chosen by TdcApi. The constructor builds one shared
 * HttpClientHandler, and each attempt gets a fresh HttpClient on it with product and origin
 * headers plus the caller's headers. GetGenericAsync also adds two tokens, encrypted by
 * EncriptionHelper, that embed an expiry time. Every public call resolves its path through
 * GetApiUri and, when an exception escapes, retries itself recursively through GetAwaitRetryPolicy
 * up to three times before rethrowing.
 */
using Dll.Shared.norraRix.MobileApps.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dll.Shared.norraRix.MobileApps.Helpers
{
    public class ApiHelper
    {
        private readonly EncriptionHelper encripter;
        private readonly ApiConfig apiConfig;
        /// <summary>
        /// Never sends requests itself; NewHttpClient copies its Timeout and BaseAddress onto each
        /// per-call client.
        /// </summary>
        private readonly HttpClient masterHttpClient;
        /// <summary>
        /// Shared by every per-call client so their connections are pooled; it lives as long as
        /// this ApiHelper.
        /// </summary>
        private readonly HttpClientHandler masterHttpHandler;

        public ApiHelper(ApiConfig apiConfig)
        {
            this.apiConfig = apiConfig;

            encripter = new EncriptionHelper();
            masterHttpHandler = new HttpClientHandler();
            masterHttpClient = new HttpClient(masterHttpHandler);
            // TimeSpan(0, 0, s) means s seconds; a zero or negative timeOutInSeconds makes the
            // HttpClient Timeout setter throw here.
            masterHttpClient.Timeout = new TimeSpan(0, 0, this.apiConfig.timeOutInSeconds);
            // apiServer must be an absolute URI or the Uri constructor throws; the relative paths
            // from GetApiUri are resolved against it.
            masterHttpClient.BaseAddress = new Uri(this.apiConfig.apiServer, UriKind.Absolute);
        }

        private Uri GetApiUri(string endpoint)
        {
            // Example: apiEndpoint "/api" and endpoint "users" give "/api/users". A null endpoint
            // falls back to functionEndpoint, which is used without the slash check. An empty
            // string is kept and yields apiEndpoint alone.
            if (!string.IsNullOrEmpty(endpoint) && !endpoint.StartsWith("/"))
            {
                endpoint = $"/{endpoint}"; // Avoid 404
            }
            return new Uri($"{apiConfig.apiEndpoint}{endpoint ?? apiConfig.functionEndpoint}", UriKind.Relative);
        }

        public static string GetConnectionString(string dataSource, string catalog, string userId, string password, int timeout)
        {
            // Values are placed verbatim into the key=value form, so none of them may contain ';'
            // without changing the parsed keys.
            return string.Format("Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3};Connection Timeout={4}", dataSource, catalog, userId, password, timeout);
        }

        /// <summary>
        /// A client of its own for each call, on the shared handler (and its connections), so that
        /// concurrent calls do not share their headers
        /// </summary>
        private HttpClient NewHttpClient()
        {
            // Passing false keeps the shared handler open when this client is disposed.
            return new HttpClient(masterHttpHandler, false) { Timeout = masterHttpClient.Timeout, BaseAddress = masterHttpClient.BaseAddress };
        }

        /// <summary>
        /// Holds the tokens
        /// </summary>
        /// <returns></returns>
        private HttpClient GetGenericHttpClient(string connectionString, TdcApi TDC, string executingString, Dictionary<string, string> headers)
        {
            // Expiry is the current UTC time plus tokenTimeOutInMinutes, written as
            // yyyyMMddHHmmss; for example, 10:00:00 UTC plus 30 minutes gives a string ending in
            // 103000.
            DateTime flujoTimeUTC = DateTime.UtcNow;
            flujoTimeUTC = flujoTimeUTC.AddMinutes(apiConfig.tokenTimeOutInMinutes);
            string DeleteTime = flujoTimeUTC.ToString("yyyyMMddHHmmss");

            // The access token puts the expiry first and the connection string after; the refresh
            // token puts the executing string first and the same expiry after, both joined by the
            // literal marker.
            var accessToken = $"{DeleteTime}<#SPLIT-STREAM#>{connectionString}";
            var refreshToken = $"{executingString}<#SPLIT-STREAM#>{DeleteTime}";

            // The access token's passphrase is the TDC and PData integer values concatenated, so 2
            // and 7 give "27". The refresh token is keyed with the encrypted access token, so it
            // must be encrypted second.
            var accessTokenEncrypted = encripter.XE(accessToken, $"{(int)TDC}{(int)apiConfig.PData}");
            var refreshTokenEncrypted = encripter.XE(refreshToken, accessTokenEncrypted);

            var httpClient = NewHttpClient();
            httpClient.DefaultRequestHeaders.Add("Access_Token", accessTokenEncrypted);
            httpClient.DefaultRequestHeaders.Add("Refresh_Token", refreshTokenEncrypted);
            httpClient.DefaultRequestHeaders.Add("TDC", $"{(int)TDC}");
            httpClient.DefaultRequestHeaders.Add("Product_Id", $"{(int)apiConfig.PData}");
            httpClient.DefaultRequestHeaders.Add("Origin", "norraRix");

            // Caller headers win: a header of the same name is removed before adding. Entries with
            // an empty key or value are skipped. Add still throws for content header names such as
            // Content-Type, which then counts as a failed attempt.
            if (headers != null)
            {
                foreach (var item in headers)
                {
                    var key = item.Key;
                    var value = item.Value;
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        httpClient.DefaultRequestHeaders.Remove(key);
                        httpClient.DefaultRequestHeaders.Add(key, value);
                    }
                }
            }

            return httpClient;
        }

        /// <summary>
        /// Same header rules as GetGenericHttpClient, without the TDC and token headers.
        /// </summary>
        private HttpClient GetHttpClient(Dictionary<string, string> headers)
        {
            var httpClient = NewHttpClient();

            httpClient.DefaultRequestHeaders.Add("Product_Id", $"{(int)apiConfig.PData}");
            httpClient.DefaultRequestHeaders.Add("Origin", "norraRix");
            if (headers != null)
            {
                foreach (var item in headers)
                {
                    var key = item.Key;
                    var value = item.Value;
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        httpClient.DefaultRequestHeaders.Remove(key);
                        httpClient.DefaultRequestHeaders.Add(key, value);
                    }
                }
            }
            return httpClient;
        }

        /// <summary>
        /// Posts a form
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private HttpContent GetHttpContent(Dictionary<string, string> parameters)
        {
            // A null dictionary yields an empty string body rather than null content.
            HttpContent httpContent = new StringContent(string.Empty);
            if (parameters != null)
            {
                httpContent = new FormUrlEncodedContent(parameters);
            }
            return httpContent;
        }

        /// <summary>
        /// Posts/Deletes a json object (instead of FormUrlEncodedContent since its limited to 4096 characters) this adds support to body for api calls
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        private HttpContent GetHttpContent(object body)
        {
            HttpContent httpContent = new StringContent(string.Empty);
            // Because PostAsync and PutAsync pass body typed as object, this overload is the one
            // they call, so even a dictionary is sent as JSON. A null body or empty serialization
            // leaves an empty text/plain body.
            if (body != null)
            {
                var bodyJson = JsonConvert.SerializeObject(body);
                if (!string.IsNullOrEmpty(bodyJson))
                {
                    httpContent = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                }
            }
            return httpContent;
        }

        /// <summary>
        /// Returns the expeted response according ro the TDC given as parameter
        /// </summary>
        private async Task<object> GetConvertedResponse(HttpResponseMessage response, TdcApi TDC)
        {
            // The body must be valid JSON or JToken.Parse throws; the parsed token is written back
            // out indented. An empty body becomes "", on which long.Parse throws for TdcApi.Int.
            var resultContent = await response.Content.ReadAsStringAsync();
            var jsonContent = string.IsNullOrEmpty(resultContent) ? "" : JToken.Parse(resultContent).ToString();

            object convertedResult = jsonContent;
            // Any other TdcApi value returns the formatted JSON string. Int yields a boxed long,
            // so a body of 42 comes back as 42L and callers must unbox it as long.
            switch (TDC)
            {
                case TdcApi.DataSet:
                    convertedResult = JsonConvert.DeserializeObject<DataSet>(jsonContent);
                    break;
                case TdcApi.DataTable:
                    convertedResult = JsonConvert.DeserializeObject<DataTable>(jsonContent);
                    break;
                case TdcApi.Int:
                    convertedResult = long.Parse(jsonContent);
                    break;
            }
            return convertedResult;
        }

        /// <summary>
        /// Returns the expecte response
        /// </summary>
        private async Task<string> GetCleanedResponse(HttpResponseMessage response)
        {
            var resultContent = await response.Content.ReadAsStringAsync();
            // Non-JSON bodies, such as plain-text error pages, make JToken.Parse throw, which the
            // public callers treat as a failed attempt and retry.
            return string.IsNullOrEmpty(resultContent) ? "" : JToken.Parse(resultContent).ToString();
        }

        public async Task<object> GetGenericAsync(string connectionString, TdcApi TDC, string executingString, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default, int qTry = 0, string endpoint = null)
        {
            try
            {
                // The client is rebuilt on every attempt, so a retried call carries freshly
                // encrypted tokens with a new expiry.
                var httpClient = GetGenericHttpClient(connectionString, TDC, executingString, headers);
                var response = await httpClient.GetAsync(GetApiUri(endpoint), cancellationToken);
                // A non-success status throws here, so unlike GetAsync this method also retries
                // HTTP errors, not only network, timeout and parse failures.
                response.EnsureSuccessStatusCode();
                return await GetConvertedResponse(response, TDC);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Retry trace: attempts run with qTry 0, 1, 2 and 3, waiting 500, 1000 and 1500 ms
                // between them, and the exception from the fourth attempt is rethrown.
                // Cancellation exceptions are caught too, so they also pass through the waits
                // before surfacing.
                if (qTry < 3)
                {
                    return await GetGenericAsync(connectionString, TDC, executingString, headers, cancellationToken, await GetAwaitRetryPolicy(qTry), endpoint);
                }
                else
                {
                    throw;
                }
            }
        }

        public async Task<KeyValuePair<System.Net.HttpStatusCode, string>> GetAsync(string endpoint, Dictionary<string, string> headers, CancellationToken cancellationToken = default, int qTry = 0)
        {
            try
            {
                var httpClient = GetHttpClient(headers);
                var response = await httpClient.GetAsync(GetApiUri(endpoint), cancellationToken);
                // The status code is not checked: any HTTP status is returned with its body, and
                // only exceptions lead to a retry.
                var result = await GetCleanedResponse(response);
                return new KeyValuePair<System.Net.HttpStatusCode, string>(response.StatusCode, result);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (qTry < 3)
                {
                    return await GetAsync(endpoint, headers, cancellationToken, await GetAwaitRetryPolicy(qTry));
                }
                else
                {
                    throw;
                }
            }
        }

        public async Task<KeyValuePair<System.Net.HttpStatusCode, string>> PostAsync(string endpoint, Dictionary<string, string> headers, object body = null, CancellationToken cancellationToken = default, int qTry = 0)
        {
            try
            {
                var httpClient = GetHttpClient(headers);
                var response = await httpClient.PostAsync(GetApiUri(endpoint), GetHttpContent(body), cancellationToken);
                var result = await GetCleanedResponse(response);
                return new KeyValuePair<System.Net.HttpStatusCode, string>(response.StatusCode, result);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (qTry < 3)
                {
                    return await PostAsync(endpoint, headers, body, cancellationToken, await GetAwaitRetryPolicy(qTry));
                }
                else
                {
                    throw;
                }
            }
        }

        public async Task<KeyValuePair<System.Net.HttpStatusCode, string>> PutAsync(string endpoint, Dictionary<string, string> headers, object body = null, CancellationToken cancellationToken = default, int qTry = 0)
        {
            try
            {
                var httpClient = GetHttpClient(headers);
                var response = await httpClient.PutAsync(GetApiUri(endpoint), GetHttpContent(body), cancellationToken);
                var result = await GetCleanedResponse(response);
                return new KeyValuePair<System.Net.HttpStatusCode, string>(response.StatusCode, result);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (qTry < 3)
                {
                    return await PutAsync(endpoint, headers, body, cancellationToken, await GetAwaitRetryPolicy(qTry));
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Unlike the other verbs, the cancellation token has no default, so callers must pass one.
        /// </summary>
        public async Task<KeyValuePair<System.Net.HttpStatusCode, string>> DeleteAsync(string endpoint, Dictionary<string, string> headers, CancellationToken cancellationToken, int qTry = 0)
        {
            try
            {
                var httpClient = GetHttpClient(headers);
                var response = await httpClient.DeleteAsync(GetApiUri(endpoint), cancellationToken);
                var result = await GetCleanedResponse(response);
                return new KeyValuePair<System.Net.HttpStatusCode, string>(response.StatusCode, result);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (qTry < 3)
                {
                    return await DeleteAsync(endpoint, headers, cancellationToken, await GetAwaitRetryPolicy(qTry));
                }
                else
                {
                    throw;
                }
            }
        }

        internal static async Task<int> GetAwaitRetryPolicy(int qTry)
        {
            // Returns qTry + 1 after waiting 500 ms times that new count; for example, 0 waits 500
            // ms and returns 1. The delay does not observe the caller's cancellation token.
            qTry++;
            await Task.Delay(500 * qTry);
            return qTry;
        }
    }
}
