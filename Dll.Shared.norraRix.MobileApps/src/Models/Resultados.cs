/*
 * Image record held in public fields: id, image bytes, width, height and thumbnail bytes.
 */
namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class Resultados
    {
        public int Id;
        public byte[] Img;
        public int Width;
        public int Height;
        public byte[] Thumbnail;
    }
}
