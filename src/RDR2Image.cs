/*
 * Holds one loading-screen image: its source path, the image loaded from that path, and the
 * placement values Export writes into the .ymt file.
 */
using System.Drawing;
using System.IO;
using System.Numerics;
namespace RDR2LoadingScreenGenerator.Backend
{
    internal class RDR2Image
    {
        public string ImagePath;
        public Image Image;

        public float ScreenTime;
        public Vector2 Position;
        public float Radius;
        public string[] Tags;
        public string District;
        public RDR2Image(string imagePath, float screenTime = 10, Vector2 position = new(), float radius = 500, string[]? tags = null, string district = "UNKNOWN")
        {
            ImagePath = imagePath;
            // Loading happens here, so a file that isn't a readable image fails construction and
            // no RDR2Image is created.
            Image = Image.FromFile(imagePath);
            ScreenTime = screenTime;
            Position = position;
            Radius = radius;
            // Null tags become a single GENERIC tag, and an array passed in is stored as it is.
            tags ??= new string[] { "GENERIC" };
            Tags = tags;
            District = district;
        }
        public override string ToString()
        {
            return Path.GetFileName(ImagePath);
        }
    }
}
