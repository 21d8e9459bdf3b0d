/*
 * Wraps a single AmazonS3Client, built once in the constructor from an access key pair, a region
 * and the tuning values in AppConstants. The generic operations can upload text or a stream as a
 * public-read object, read an object back as a string or a rewound memory stream, delete it, check
 * it exists and list every key under a prefix. Each of these S3 operations catches its own
 * exceptions, writes them through LogHelper and returns a neutral value (false, empty string,
 * empty stream or empty list) instead of throwing. The higher-level methods build keys under an
 * uppercased company folder and a branch number in the fixed rekognition bucket. They use these
 * keys to load configuration and to store capture payloads and logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Dll.Shared.norraRix.MobileApps.iRekognition.Helpers;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Models;
using Dll.Shared.norraRix.MobileApps.iRekognition.Constants;

namespace Dll.Shared.norraRix.MobileApps.iRekognition
{
    public class iS3Manager
    {
        private readonly string aws_AK = string.Empty;
        private readonly string aws_SK = string.Empty;
        private readonly RegionEndpoint aws_Region;
        private readonly BasicAWSCredentials aws_Credentials;
        private readonly AmazonS3Client s3Client;

        /// <summary>
        /// Order matters here: GetS3Client reads aws_Credentials and GetS3Config reads aws_Region,
        /// so both must be assigned before the client is created.
        /// </summary>
        public iS3Manager(string awsAK, string awsSK, RegionEndpoint awsRG)
        {
            aws_AK = awsAK;
            aws_SK = awsSK;
            aws_Region = awsRG;
            aws_Credentials = new BasicAWSCredentials(aws_AK, aws_SK);
            s3Client = GetS3Client();
        }

        private AmazonS3Client GetS3Client()
        {
            return new AmazonS3Client(aws_Credentials, GetS3Config());
        }

        /// <summary>
        /// Gives a 30-second timeout, Standard retry mode with up to 5 retries, and HTTPS only.
        /// ProgressUpdateInterval reuses the 128 buffer-size value.
        /// </summary>
        private AmazonS3Config GetS3Config()
        {
            AmazonS3Config s3Config = new AmazonS3Config()
            {
                Timeout = TimeSpan.FromSeconds(AppConstants.timeout),
                AllowAutoRedirect = true,
                DisableLogging = true,
                LogMetrics = false,
                LogResponse = false,
                RegionEndpoint = aws_Region,
                RetryMode = AppConstants.requestRetryMode,
                MaxErrorRetry = AppConstants.maxErrorRetry,
                BufferSize = AppConstants.bufferSize,
                ProgressUpdateInterval = AppConstants.bufferSize,
                FastFailRequests = true,
                ThrottleRetries = true,
                UseHttp = false
            };
            // An optional custom endpoint replaces the regional one. Path-style addressing puts
            // the bucket in the URL path (endpoint/bucket/key) instead of the host name.
            if (!string.IsNullOrEmpty(KeyConstants.S3ServiceUrl))
            {
                s3Config.ServiceURL = KeyConstants.S3ServiceUrl;
                s3Config.ForcePathStyle = true;
            }
            return s3Config;
        }

        /// <summary>
        /// Sends the string as the object body with the given content type. The result is true only
        /// when HasSuccessResult accepts the response status; any exception is logged and gives
        /// false.
        /// </summary>
        public async Task<bool> UploadFile(string bucket, string fullpath, string data, string contentType = "text/plain")
        {
            bool returner = false;
            try
            {
                PutObjectRequest putRequest = new PutObjectRequest()
                {
                    BucketName = bucket,
                    Key = fullpath,
                    AutoCloseStream = true,
                    CannedACL = S3CannedACL.PublicRead,
                    ContentBody = data,
                    ContentType = contentType
                };
                PutObjectResponse putResponse = await s3Client.PutObjectAsync(putRequest);
                if (putResponse.HttpStatusCode.HasSuccessResult())
                {
                    returner = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("UploadFile: " + ex.Message, useFecha: true);
                returner = false;
            }
            return returner;
        }

        /// <summary>
        /// AutoCloseStream lets the SDK close the caller's stream after the upload, so the caller
        /// should not reuse it. No content type is set on this overload.
        /// </summary>
        public async Task<bool> UploadFile(string bucket, string fullpath, Stream data)
        {
            bool returner = false;
            try
            {
                PutObjectRequest putRequest = new PutObjectRequest()
                {
                    BucketName = bucket,
                    Key = fullpath,
                    AutoCloseStream = true,
                    CannedACL = S3CannedACL.PublicRead,
                    InputStream = data
                };
                PutObjectResponse putResponse = await s3Client.PutObjectAsync(putRequest);
                if (putResponse.HttpStatusCode.HasSuccessResult())
                {
                    returner = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("UploadFile: " + ex.Message, useFecha: true);
                returner = false;
            }
            return returner;
        }

        /// <summary>
        /// Returns the whole object body as text. A missing key, a zero-length object and a failed
        /// request all give an empty string, so callers cannot tell these cases apart.
        /// </summary>
        public async Task<string> ReadFile(string bucket, string fullpath)
        {
            string returner = string.Empty;
            try
            {
                GetObjectRequest getRequest = new GetObjectRequest()
                {
                    BucketName = bucket,
                    Key = fullpath
                };
                using GetObjectResponse getResponse = await s3Client.GetObjectAsync(getRequest);
                // Zero-length objects are skipped, so their content reads as an empty string
                // rather than going through the reader.
                if (getResponse.HttpStatusCode.HasSuccessResult() && getResponse.ContentLength > 0)
                {
                    using StreamReader reader = new StreamReader(getResponse.ResponseStream);
                    returner = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("ReadFile: " + ex.Message, true);
                returner = string.Empty;
            }
            return returner;
        }

        /// <summary>
        /// Returns true when the delete response status is a success. Failures are logged and
        /// return false.
        /// </summary>
        public async Task<bool> DeleteFile(string bucket, string fullpath)
        {
            bool borro = false;
            try
            {
                DeleteObjectRequest delRequest = new DeleteObjectRequest()
                {
                    BucketName = bucket,
                    Key = fullpath
                };
                DeleteObjectResponse delResponse = await s3Client.DeleteObjectAsync(delRequest);
                if (delResponse.HttpStatusCode.HasSuccessResult())
                {
                    borro = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("DeleteFile: " + ex.Message, true);
                borro = false;
            }
            return borro;
        }

        /// <summary>
        /// Uses a metadata request, so no body is downloaded. An object counts as present only if
        /// it has at least one byte. Errors are logged and reported as absent.
        /// </summary>
        public async Task<bool> FileExists(string bucket, string fullpath)
        {
            long availableBytes = 0;
            try
            {
                GetObjectMetadataRequest getRequest = new GetObjectMetadataRequest()
                {
                    BucketName = bucket,
                    Key = fullpath
                };
                GetObjectMetadataResponse getResponse = await s3Client.GetObjectMetadataAsync(getRequest);
                if (getResponse.HttpStatusCode.HasSuccessResult())
                {
                    availableBytes = getResponse.ContentLength;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("FileExists: " + ex.Message, true);
                availableBytes = 0;
            }
            return availableBytes > 0;
        }

        /// <summary>
        /// Buffers the entire object in memory and hands the caller a MemoryStream, which the
        /// caller must dispose. The method never returns null: on error it gives a fresh empty
        /// stream.
        /// </summary>
        public async Task<Stream> ReadStream(string bucket, string fullpath)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                GetObjectRequest getRequest = new GetObjectRequest()
                {
                    BucketName = bucket,
                    Key = fullpath
                };
                using GetObjectResponse getResponse = await s3Client.GetObjectAsync(getRequest);
                if (getResponse.HttpStatusCode.HasSuccessResult() && getResponse.ContentLength > 0)
                {
                    getResponse.ResponseStream.CopyTo(ms);
                    // CopyTo leaves the position at the end, so it is rewound for the caller to
                    // read from the start.
                    ms.Position = 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("ReadStream: " + ex.Message, true);
                // The stream is replaced so that a partly copied body is not returned.
                ms = new MemoryStream();
            }
            return ms;
        }

        /// <summary>
        /// Lists every key starting with the prefix, page by page, and skips zero-byte entries. The
        /// extension filter ignores case and takes no leading dot: "jpg" matches "ACME/x.JPG". On
        /// any error the partial list is dropped and an empty list is returned.
        /// </summary>
        public async Task<List<s3Obj>> GetFolder(string bucket, string fullpath, string? extension = null)
        {
            try
            {
                List<s3Obj> res = new List<s3Obj>();
                ListObjectsRequest ElistRequest = new ListObjectsRequest
                {
                    BucketName = bucket,
                    Prefix = fullpath,
                };
                ListObjectsResponse eResponse;
                do
                {
                    eResponse = await s3Client.ListObjectsAsync(ElistRequest);
                    foreach (S3Object entry in eResponse.S3Objects)
                    {
                        if (entry.Size > 0)
                        {
                            if (string.IsNullOrEmpty(extension) || entry.Key.ToUpper().EndsWith("." + extension.ToUpper()))
                            {
                                // The UTC time minus three hours, formatted as yyyyMMddHHmmss, is
                                // appended as a query string, so the URL differs between listings.
                                // The URL always uses the bucket-in-host form, even when a custom
                                // service URL is configured.
                                string fecha = DateTime.UtcNow.AddHours(-3).ToString("yyyyMMddHHmmss");
                                s3Obj data = new s3Obj($"https://{bucket}.s3.amazonaws.com/{entry.Key}?{fecha}", entry);
                                res.Add(data);
                            }
                        }
                    }
                    // If response is truncated, set the marker to get the next set of keys.
                    if (eResponse.IsTruncated)
                    {
                        // The marker tells the next request to continue after the last key already
                        // returned.
                        ElistRequest.Marker = eResponse.NextMarker;
                    }
                    else
                    {
                        // Setting the request to null ends the do-while loop once the final page
                        // has been processed.
                        ElistRequest = null;
                    }
                } while (ElistRequest != null);
                return res;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("GetFolder: " + ex.Message, useFecha: true);
                return new List<s3Obj>();
            }
        }

        /// <summary>
        /// Reads the company-wide config first, then the branch config. For empresa "acme" and
        /// branch 12 the keys are "ACME/CONFIGURACIONES/AppConfig.json" and
        /// "ACME/CONFIGURACIONES/12/AppConfig.json". A branch config that parses to non-null
        /// replaces the company one entirely; the two are not merged. If neither parses, a default
        /// AppConfiguration is returned.
        /// </summary>
        public async Task<AppConfiguration> GetAppConfiguration(string empresa, int cdSucursal)
        {
            // This line is outside the try block, so a null empresa throws instead of being
            // logged.
            empresa = empresa.ToUpper();
            AppConfiguration appConfig = new AppConfiguration();
            try
            {
                string configFile = "AppConfig.json";
                AppConfiguration? eAppConfiguration = (await ReadFile(AppConstants.aws_s3_rekognition_bucket, empresa + "/" + AppConstants.aws_s3_rekognition_path_config + "/" + configFile)).GetAppConfigFromString();
                if (eAppConfiguration != null)
                {
                    appConfig = eAppConfiguration;
                }
                AppConfiguration? eAppConfiguration2 = (await ReadFile(AppConstants.aws_s3_rekognition_bucket, $"{empresa}/{AppConstants.aws_s3_rekognition_path_config}/{cdSucursal}/{configFile}")).GetAppConfigFromString();
                if (eAppConfiguration2 != null)
                {
                    appConfig = eAppConfiguration2;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("GetAppConfiguration: " + ex.Message, true);
            }
            return appConfig;
        }

        /// <summary>
        /// Builds the key as COMPANY/MOVEMENTTYPE/branch/yyyyMMddHHmmss.json, using the enum's name
        /// in upper case. Two captures in the same second for the same company, type and branch map
        /// to the same key, so the later upload overwrites the earlier one.
        /// </summary>
        public static string GetRekognitionCaptureDirectory(string empresa, int cdSucursal, MovementsType movementsType, DateTime fecha)
        {
            empresa = empresa.ToUpper();
            string _movimiento = string.Format("{0}", movementsType).ToUpper();
            string _archivo = $"{fecha:yyyyMMddHHmmss}.json";
            string fullPath = $"{empresa}/{_movimiento}/{cdSucursal}/{_archivo}";
            return fullPath;
        }

        /// <summary>
        /// Stores the payload as application/json in the fixed bucket and returns its key. If the
        /// upload fails it returns an empty string, so callers should check for that before using
        /// the key.
        /// </summary>
        public async Task<string> SetRekognitionCapture(string empresa, int cdSucursal, MovementsType movementsType, DateTime fecha, string serializedApiPayload)
        {
            var fullPath = GetRekognitionCaptureDirectory(empresa, cdSucursal, movementsType, fecha);
            try
            {
                bool guarde = await UploadFile(AppConstants.aws_s3_rekognition_bucket, fullPath, serializedApiPayload, "application/json");
                if (!guarde)
                {
                    fullPath = string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("SetRekognitionCapture: " + ex.Message, true);
                fullPath = string.Empty;
            }
            return fullPath;
        }

        /// <summary>
        /// filePath is inserted as given, so slashes in it create deeper folders. For example,
        /// ("acme", 5, "app/errors", "log.txt") gives "ACME/LOGS/5/app/errors/log.txt".
        /// </summary>
        public static string GetLogDirectory(string empresa, int cdSucursal, string filePath, string fileName)
        {
            empresa = empresa.ToUpper();
            return $"{empresa}/LOGS/{cdSucursal}/{filePath}/{fileName}";
        }

        /// <summary>
        /// Same contract as SetRekognitionCapture: it returns the stored key, or an empty string
        /// when the upload fails, and uploads as text/plain.
        /// </summary>
        public async Task<string> StoreRemoteLog(string empresa, int cdSucursal, string filePath, string fileName, string serializedLog)
        {
            var fullPath = GetLogDirectory(empresa, cdSucursal, filePath, fileName);
            try
            {
                bool guarde = await UploadFile(AppConstants.aws_s3_rekognition_bucket, fullPath, serializedLog, "text/plain");
                if (!guarde)
                {
                    fullPath = string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("StoreRemoteLog: " + ex.Message, true);
                fullPath = string.Empty;
            }
            return fullPath;
        }

        /// <summary>
        /// Pairs a listing entry with the timestamped URL that GetFolder builds for it.
        /// </summary>
        public class s3Obj
        {
            public string Url { get; set; } = string.Empty;
            public S3Object Objeto { get; set; } = new S3Object();
            public s3Obj(string url, S3Object objeto)
            {
                this.Url = url;
                this.Objeto = objeto;
            }
        }
    }
}
