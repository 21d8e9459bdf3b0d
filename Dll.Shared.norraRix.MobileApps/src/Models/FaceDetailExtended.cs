/*
 * Pairs an Amazon Rekognition FaceDetail with a Resultados image record; the constructor sets both
 * and the setters allow later changes.
 */
using Amazon.Rekognition.Model;

namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class FaceDetailExtended
    {
        public FaceDetail FaceDetail { get; set; }
        public Resultados Resultado { get; set; }

        public FaceDetailExtended(FaceDetail faceDetail, Resultados resultado)
        {
            FaceDetail = faceDetail;
            Resultado = resultado;
        }
    }
}
