/*
 * Data-only bundle for a processing request: device ratio, the AppConfiguration, a list of
 * Resultados images, plus expected-expression and recognition-access objects.
 */
using System.Collections.Generic;

namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class ProcessApiPayload
    {
        public double DeviceRatio { get; set; }
        public AppConfiguration AppConfig { get; set; }
        public List<Resultados> ImagesForAnalyzing { get; set; }
        public PhotoResultExpectedExpression PhotoResultExpectedExpression { get; set; }
        public RecognitionAccess RecognitionAccess { get; set; }
    }
}
