/*
 * Shared S3 client settings (timeout in seconds, retry mode and count, buffer size), plus the
 * fixed bucket name and the key fragments used to build object paths in that bucket.
 */
using Amazon;

namespace Dll.Shared.norraRix.MobileApps.iRekognition.Constants
{
    public static class AppConstants
    {
        public const int timeout = 30;
        public const Amazon.Runtime.RequestRetryMode requestRetryMode = Amazon.Runtime.RequestRetryMode.Standard;
        public const int maxErrorRetry = 5;
        public const int bufferSize = 128;

        public const string aws_s3_rekognition_bucket = "irekognition-db" /*NO TOCAR*/;
        public const string aws_s3_rekognition_path_config = "CONFIGURACIONES" /*NO TOCAR*/;
        public const string aws_s3_rekognition_collection_file_prefix = "iRI_" /*NO TOCAR*/;
        public const string aws_s3_rekognition_collection_file_sufix = ".JPG" /*NO TOCAR*/;
    }
}
