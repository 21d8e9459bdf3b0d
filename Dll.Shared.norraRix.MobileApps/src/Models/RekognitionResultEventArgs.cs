/*
 * Event data carrying a success flag, a result string, a FaceDetailExtended and a
 * RecognitionAccess, all taken from the constructor. With no parameterless constructor, every
 * instance must supply all four values, though the setters allow changes afterwards.
 */
using Amazon.Rekognition.Model;
using System;

namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class RekognitionResultEventArgs : EventArgs
    {
        public RekognitionResultEventArgs(bool success, string result, FaceDetailExtended faceDetail, RecognitionAccess recognitionAccess)
        {
            Success = success;
            Result = result;
            FaceDetail = faceDetail;
            RecognitionAccess = recognitionAccess;
        }
        public string Result { get; set; }
        public bool Success { get; set; }
        public FaceDetailExtended FaceDetail { get; set; }
        public RecognitionAccess RecognitionAccess { get; set; }
    }
}
