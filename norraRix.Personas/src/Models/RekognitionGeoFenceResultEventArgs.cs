/*
 * Recognition result event arguments that also carry the map shown for a geofence check.
 */
using Dll.Shared.norraRix.MobileApps.Models;
using Xamarin.Forms.Maps;

namespace norraRix.Personas.Models
{
    public class RekognitionGeoFenceResultEventArgs : RekognitionResultEventArgs
    {
        /// <summary>
        /// The four result values go to the base constructor and are then assigned again through
        /// base properties. Only Map is new here.
        /// </summary>
        public RekognitionGeoFenceResultEventArgs(bool success, string result, FaceDetailExtended faceDetail, RecognitionAccess recognitionAccess, Map map) : base(success, result, faceDetail, recognitionAccess)
        {
            base.Success = success;
            base.Result = result;
            base.FaceDetail = faceDetail;
            base.RecognitionAccess = recognitionAccess;
            this.Map = map;
        }

        public Map Map { get; set; }
    }
}
