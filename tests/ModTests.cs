/*
 * Exercises Mod the way the main window uses it: each test builds a fresh Mod on its own thread,
 * waits for AddImages to finish, sets the mod's and the slides' fields, then calls Export and
 * reads back what it wrote. The constructor writes the same 4×4 bitmap as a PNG and a JPEG into a
 * folder of its own, and Dispose deletes that folder. AddBoth pumps the current thread's
 * dispatcher, since the slides only appear once work queued there has run. The export tests parse
 * the written XML, list the images folder and open the zip to check the files and values Export
 * produces.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Windows.Threading;
using System.Xml.Linq;
using RDR2LoadingScreenGenerator.Backend;
using Xunit;
namespace RDR2LoadingScreenGenerator.Tests
{
    /// <summary>
    /// The program's jobs through Mod, as the main window joins them: AddImages on this thread's
    /// dispatcher, the slides' fields, then Export. Each test has its own folder of images it
    /// makes itself, and its own Name.
    /// </summary>
    public class ModTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, and the random name gives each instance a
        /// folder that no other test shares.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string pngPath;
        private readonly string jpegPath;
        private readonly string exportFolder;
        private Mod? mod;

        public ModTests()
        {
            Directory.CreateDirectory(folder);
            exportFolder = Directory.CreateDirectory(Path.Combine(folder, "export")).FullName;
            pngPath = Path.Combine(folder, "park.png");
            jpegPath = Path.Combine(folder, "town.jpg");
            using Bitmap bitmap = new(4, 4);
            // The red pixel gives the bitmap content beyond a blank fill; the same bitmap is saved
            // in both formats.
            bitmap.SetPixel(1, 1, Color.Red);
            bitmap.Save(pngPath, ImageFormat.Png);
            bitmap.Save(jpegPath, ImageFormat.Jpeg);
        }

        public void Dispose()
        {
            // mod is still null when a test fails before AddBoth, so an empty list is used then.
            // Each slide's Image is disposed before the folder and its files are deleted.
            foreach (RDR2Image image in mod?.Images ?? new())
            {
                image.Image.Dispose();
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Creates the Mod on this thread and adds both images, pumping this thread's dispatcher
        /// for at most ten seconds until both slides are there.
        /// </summary>
        private Mod AddBoth(string name)
        {
            mod = new() { Name = name };
            mod.AddImages(new[] { pngPath, jpegPath });
            // The ten-second deadline keeps a stuck AddImages from hanging the test; the assertion
            // below then fails instead.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (mod.Images.Count < 2 && DateTime.Now < deadline)
            {
                DispatcherFrame frame = new();
                // The Background-priority callback ends the frame only after higher-priority work
                // already queued has run, so each PushFrame lets pending adds complete and then
                // returns to recheck the count.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () => frame.Continue = false);
                Dispatcher.PushFrame(frame);
            }
            Assert.Equal(2, mod.Images.Count);
            return mod;
        }

        [Fact]
        public void AddImagesMakesASlideForEachFileWithTheDefaults()
        {
            Mod mod = AddBoth("LoadingScreenTestAdd");

            // Sorting means the test does not depend on the order in which the slides arrive.
            Assert.Equal(new[] { "park.png", "town.jpg" }, mod.Images.Select(image => image.ToString()).Order());
            foreach (RDR2Image image in mod.Images)
            {
                Assert.Equal(10, image.ScreenTime);
                Assert.Equal(Vector2.Zero, image.Position);
                Assert.Equal(500, image.Radius);
                Assert.Equal(new[] { "GENERIC" }, image.Tags);
                Assert.Equal("UNKNOWN", image.District);
            }
        }

        [Fact]
        public void ExportWritesTheManifestTheSlideFilesAndTheImages()
        {
            Mod mod = AddBoth("LoadingScreenTestFolder");
            mod.Author = "Author";
            mod.Version = new("2.1.0");
            mod.Link = "https://example.com/mod";
            mod.Metadata = "Some metadata";
            RDR2Image park = mod.Images.Single(image => image.ImagePath == pngPath);
            park.ScreenTime = 2.5f;
            // Position is changed one component at a time, as Apply_Click does.
            park.Position.X = 12.7f;
            park.Position.Y = -3.2f;
            park.Radius = 250.4f;
            park.Tags = "night, rain".Split(',', StringSplitOptions.TrimEntries);
            park.District = "BAYOU";

            // Swedish formats write U+2212 in place of "-", which the slide file must not take.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new("sv-SE");
            try
            {
                // Export runs under the Swedish culture only; the finally block restores the
                // previous culture even if Export throws, so later tests keep the original
                // culture.
                mod.Export(false, exportFolder);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            string modFolder = Path.Combine(exportFolder, "LoadingScreenTestFolder");
            XElement install = XElement.Load(Path.Combine(modFolder, "install.xml"));
            Assert.Equal("EasyInstall", install.Name.LocalName);
            Assert.Equal("LoadingScreenTestFolder", (string?)install.Element("Name"));
            Assert.Equal("Author", (string?)install.Element("Author"));
            Assert.Equal("2.1.0", (string?)install.Element("Version"));
            Assert.Equal("https://example.com/mod", (string?)install.Element("Link"));
            Assert.Equal("Some metadata", (string?)install.Element("Metadata"));
            // Three replacements are expected, in this order: the images folder and two slide-data
            // files.
            Assert.Equal(new[] { "platform:/data/ui/loading_screen_images", "update:/x64/data/ui/locationbasedloadingscreendata.ymt", "update:/x64/data/ui/locationbasedloadingscreendata_patch.ymt" }, install.Descendants("FileReplacement").Select(replacement => (string?)replacement.Element("GamePath")));

            // The root element's name starts with a digit, which XML parsers refuse, so it is
            // checked in the text and renamed before parsing.
            string slides = File.ReadAllText(Path.Combine(modFolder, "locationbasedloadingscreendata.ymt"));
            Assert.Contains("<0x2B5BC4AA>", slides);
            List<XElement> items = XElement.Parse(slides.Replace("0x2B5BC4AA", "root")).Element("Slides")!.Elements("Item").ToList();
            Assert.Equal(mod.Images.Select(image => Path.GetFileNameWithoutExtension(image.ImagePath)), items.Select(item => (string?)item.Element("TextureName")));
            XElement parkItem = items.Single(item => (string?)item.Element("TextureName") == "park");
            // Values are rounded on export: 2.5 seconds becomes 2500, 12.7 becomes 13, -3.2
            // becomes -3 with an ASCII minus, and 250.4 becomes 250, each written with eight
            // decimals.
            Assert.Equal("2500", (string?)parkItem.Element("OnscreenDuration")!.Attribute("value"));
            Assert.Equal("13.00000000", (string?)parkItem.Element("Position")!.Attribute("x"));
            Assert.Equal("-3.00000000", (string?)parkItem.Element("Position")!.Attribute("y"));
            Assert.Equal("250.00000000", (string?)parkItem.Element("Radius")!.Attribute("value"));
            Assert.Equal(new[] { "night", "rain" }, parkItem.Element("Tags")!.Elements("Item").Select(tag => tag.Value));
            Assert.Equal("BAYOU", (string?)parkItem.Element("DistrictHash"));

            // The slides go only into locationbasedloadingscreendata.ymt; donotedit.ymt must hold
            // no items.
            Assert.DoesNotContain("<Item", File.ReadAllText(Path.Combine(modFolder, "donotedit.ymt")));

            string images = Path.Combine(modFolder, "loading_screen_images");
            Assert.Equal(new[] { "park.jpg", "town.jpg" }, Directory.GetFiles(images).Select(Path.GetFileName).Order());
            // The PNG is written out as park.jpg, and its first two bytes must be the JPEG start
            // marker FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(images, "park.jpg")).Take(2));
            // A source that is already a JPEG is copied byte for byte.
            Assert.Equal(File.ReadAllBytes(jpegPath), File.ReadAllBytes(Path.Combine(images, "town.jpg")));
            // Export must leave no folder named after the mod in the temp directory.
            Assert.False(Directory.Exists(Path.GetTempPath() + "LoadingScreenTestFolder"));
        }

        [Fact]
        public void ExportCompressedWritesAZipWithTheModFolderAsItsRoot()
        {
            Mod mod = AddBoth("LoadingScreenTestZip");

            mod.Export(true, exportFolder);

            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(exportFolder, "LoadingScreenTestZip.zip"));
            // Every entry sits under the mod's name, so extracting the zip yields a single mod
            // folder.
            Assert.All(zip.Entries, entry => Assert.StartsWith("LoadingScreenTestZip/", entry.FullName));
            Assert.Contains(zip.Entries, entry => entry.FullName == "LoadingScreenTestZip/install.xml");
            // With compression on, only the zip remains and no uncompressed mod folder is left
            // beside it.
            Assert.False(Directory.Exists(Path.Combine(exportFolder, "LoadingScreenTestZip")));
        }
    }
}
