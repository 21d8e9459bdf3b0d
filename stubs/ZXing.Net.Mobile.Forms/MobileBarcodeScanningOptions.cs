// Stand-in for ZXing.Mobile.MobileBarcodeScanningOptions (ZXing.Net.Mobile): the scanning options
// the app sets.
using System.Collections.Generic;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();

        public bool? AutoRotate { get; set; }

        public bool? UseFrontCameraIfAvailable { get; set; }

        public bool DisableAutofocus { get; set; }

        public bool? TryInverted { get; set; }

        public bool? TryHarder { get; set; }

        /// <summary>
        /// Starts at zero in this stub, whereas ZXing.Net.Mobile's options start it at 300 ms.
        /// </summary>
        public int InitialDelayBeforeAnalyzingFrames { get; set; }
    }
}
