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
        private readonly HttpClient masterHttpClient;

        public ApiHelper(ApiConfig apiConfig)
        {
            this.apiConfig = apiConfig;

            encripter = new EncriptionHelper();
            masterHttpClient = new HttpClient();
            masterHttpClient.Timeout = new TimeSpan(0, 0, this.apiConfig.timeOutInSeconds);
            masterHttpClient.BaseAddress = new Uri(this.apiConfig.apiServer, UriKind.Absolute);
        }

        private Uri GetApiUri(string endpoint)
        {
            if (!string.IsNullOrEmpty(endpoint) && !endpoint.StartsWith("/"))
            {
                endpoint = $"/{endpoint}"; // Avoid 404
            }
            return new Uri($"{apiConfig.apiEndpoint}{endpoint ?? apiConfig.functionEndpoint}", UriKind.Relative);
        }

        public static string GetConnectionString(string dataSource, string catalog, string userId, string password, int timeout)
        {
            return string.Format("Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3};Connection Timeout={4}", dataSource, catalog, userId, password, timeout);
        }

        private void CleanHttpClientHeaders()
        {
            masterHttpClient.DefaultRequestHeaders.Remove("Access_Token");
            masterHttpClient.DefaultRequestHeaders.Remove("Refresh_Token");
            masterHttpClient.DefaultRequestHeaders.Remove("TDC");
            masterHttpClient.DefaultRequestHeaders.Remove("Product_Id");
            masterHttpClient.DefaultRequestHeaders.Remove("Origin");
        }

        /// <summary>
        /// Holds the tokens
        /// </summary>
        /// <returns></returns>
        private HttpClient GetGenericHttpClient(string connectionString, TdcApi TDC, string executingString, Dictionary<string, string> headers)
        {
            DateTime flujoTimeUTC = DateTime.UtcNow;
            flujoTimeUTC = flujoTimeUTC.AddMinutes(apiConfig.tokenTimeOutInMinutes);
            string DeleteTime = flujoTimeUTC.ToString("yyyyMMddHHmmss");

            var accessToken = $"{DeleteTime}<#SPLIT-STREAM#>{connectionString}";
            var refreshToken = $"{executingString}<#SPLIT-STREAM#>{DeleteTime}";

            var accessTokenEncrypted = encripter.XE(accessToken, $"{(int)TDC}{(int)apiConfig.PData}");
            var refreshTokenEncrypted = encripter.XE(refreshToken, accessTokenEncrypted);

            CleanHttpClientHeaders();
            masterHttpClient.DefaultRequestHeaders.Add("Access_Token", accessTokenEncrypted);
            masterHttpClient.DefaultRequestHeaders.Add("Refresh_Token", refreshTokenEncrypted);
            masterHttpClient.DefaultRequestHeaders.Add("TDC", $"{(int)TDC}");
            masterHttpClient.DefaultRequestHeaders.Add("Product_Id", $"{(int)apiConfig.PData}");
            masterHttpClient.DefaultRequestHeaders.Add("Origin", "norraRix");

            if (headers != null)
            {
                foreach (var item in headers)
                {
                    var key = item.Key;
                    var value = item.Value;
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        masterHttpClient.DefaultRequestHeaders.Remove(key);
                        masterHttpClient.DefaultRequestHeaders.Add(key, value);
                    }
                }
            }

            return masterHttpClient;
        }

        private HttpClient GetHttpClient(Dictionary<string, string> headers)
        {
            CleanHttpClientHeaders();

            masterHttpClient.DefaultRequestHeaders.Add("Product_Id", $"{(int)apiConfig.PData}");
            masterHttpClient.DefaultRequestHeaders.Add("Origin", "norraRix");
            if (headers != null)
            {
                foreach (var item in headers)
                {
                    var key = item.Key;
                    var value = item.Value;
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        masterHttpClient.DefaultRequestHeaders.Remove(key);
                        masterHttpClient.DefaultRequestHeaders.Add(key, value);
                    }
                }
            }
            return masterHttpClient;
        }

        /// <summary>
        /// Posts a form
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private HttpContent GetHttpContent(Dictionary<string, string> parameters)
        {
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
            var resultContent = await response.Content.ReadAsStringAsync();
            var jsonContent = string.IsNullOrEmpty(resultContent) ? "" : JToken.Parse(resultContent).ToString();

            object convertedResult = jsonContent;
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
            return string.IsNullOrEmpty(resultContent) ? "" : JToken.Parse(resultContent).ToString();
        }

        public async Task<object> GetGenericAsync(string connectionString, TdcApi TDC, string executingString, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default, int qTry = 0, string endpoint = null)
        {
            try
            {
                var httpClient = GetGenericHttpClient(connectionString, TDC, executingString, headers);
                var response = await httpClient.GetAsync(GetApiUri(endpoint), cancellationToken);
                response.EnsureSuccessStatusCode();
                return await GetConvertedResponse(response, TDC);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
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
            qTry++;
            await Task.Delay(500 * qTry);
            return qTry;
        }
    }
}
