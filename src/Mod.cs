/*
 * Builds a loading-screen mod from a list of images: AddImages fills Images, and Export writes a
 * build folder under the temp path named after the mod, then zips it or moves it into the chosen
 * export folder. Export calls CreateModFile for install.xml, then copies or re-encodes each image
 * into loading_screen_images. It then calls GenerateLoadingScreenFile and
 * GenerateEmptyLoadingScreenFile to write the two .ymt files that install.xml points at. Texture
 * names in the .ymt file come from the same image file names used for the stored images, so both
 * steps must derive names the same way.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Xml;
namespace RDR2LoadingScreenGenerator.Backend
{
    internal class Mod
    {
        /// <summary>
        /// Used as the name of both the temp build folder and the exported folder or zip, and
        /// written into install.xml.
        /// </summary>
        public string Name = "";
        public string Author = "";

        /// <summary>
        /// Written into install.xml through Version.ToString, so this default appears there as
        /// 1.0.0.
        /// </summary>
        public Version Version = new("1.0.0");

        public string Link = "";

        public string Metadata = "";

        /// <summary>
        /// Each entry becomes one stored image and one Item in locationbasedloadingscreendata.ymt,
        /// in collection order.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RDR2Image> Images = new();

        /// <summary>
        /// Captured when the Mod is created, so every change AddImages makes to Images runs on the
        /// thread that created this Mod.
        /// </summary>
        private System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        /// <summary>
        /// A file that can't be opened as an image is left out, and a message box names it.
        /// </summary>
        public async void AddImages(string[] filepaths)
        {
            // Each file is handed to the dispatcher with a blocking Invoke, so loading and adding
            // still happen one file at a time on the dispatcher thread. The order of additions
            // follows whichever parallel iteration reaches Invoke first, not the order of
            // filepaths.
            await Task.Run(() => Parallel.ForEach(filepaths, filepath =>
            {
                dispatcher.Invoke(() =>
                {
                    // Image.FromFile throws OutOfMemoryException for a file that isn't an image.
                    try
                    {
                        // Every new image starts with a screen time of 10 and position (0, 0),
                        // plus the constructor defaults: radius 500, tag GENERIC and district
                        // UNKNOWN.
                        Images.Add(new(filepath, 10, new()));
                    }
                    catch (Exception e) when (e is OutOfMemoryException or IOException)
                    {
                        MessageBox.Show(filepath + " could not be opened as an image.", "Image Not Added", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                });
            }));
        }

        public void Export(bool compress, string exportfolder)
        {
            // With no name, the temp build folder would be the temp folder itself, and the export
            // target the export folder itself, and both would be deleted.
            if (string.IsNullOrWhiteSpace(Name))
            {
                MessageBox.Show("The mod needs a name before it can be exported.", "No Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A leftover build folder with the same name is removed, so files from an earlier
            // export don't end up in this one.
            if (Directory.Exists(Path.GetTempPath() + Name))
            {
                Directory.Delete(Path.GetTempPath() + Name, true);
            }
            // GetTempPath ends with a separator, so appending the name gives a subfolder, for
            // example ...\Temp\MyMod.
            DirectoryInfo realfolder = Directory.CreateDirectory(Path.GetTempPath() + Name);
            CreateModFile(realfolder.FullName);
            Directory.CreateDirectory(realfolder.FullName + "\\loading_screen_images");

            ImageCodecInfo imageEncoder = GetEncoderInfo("image/jpeg")!;
            EncoderParameters parameters = new(1);
            // Quality takes a long value, and 100 asks the JPEG encoder for its highest quality.
            parameters.Param[0] = new(Encoder.Quality, 100L);

            foreach (RDR2Image image in Images)
            {
                // Only an extension of exactly .png, compared case-sensitively, is re-encoded as
                // .jpg under the same base name. Any other file is copied unchanged, keeping its
                // name and extension.
                if (new FileInfo(image.ImagePath).Extension == ".png")
                {
                    image.Image.Save(realfolder.FullName + "\\loading_screen_images\\" + Path.GetFileNameWithoutExtension(image.ImagePath) + ".jpg", imageEncoder, parameters);
                }
                else
                {
                    File.Copy(image.ImagePath, realfolder.FullName + "\\loading_screen_images\\" + Path.GetFileName(image.ImagePath));
                }
            }
            // Both .ymt files are written after the images but before the zip or move, so they end
            // up in the export.
            GenerateLoadingScreenFile(realfolder.FullName);
            GenerateEmptyLoadingScreenFile(realfolder.FullName);
            // The export target is the zip when compressing and the folder otherwise.
            string target = exportfolder + "\\" + realfolder.Name + (compress ? ".zip" : "");
            // If the user answers Yes, the old file or folder is deleted and the export goes on.
            if (compress ? File.Exists(target) : Directory.Exists(target))
            {
                var msgbox = MessageBox.Show(target + " already exists. Do you want to overwrite it? (This will permanently delete the original.)", "Export Already Exists", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (msgbox == MessageBoxResult.Yes)
                {
                    if (compress)
                    {
                        File.Delete(target);
                    }
                    else
                    {
                        Directory.Delete(target, true);
                    }
                }
                // On No, the temp build is thrown away and nothing is written to the export
                // folder.
                if (msgbox == MessageBoxResult.No)
                {
                    Directory.Delete(realfolder.FullName, true);
                    return;
                }
            }
            if (compress)
            {
                // With includeBaseDirectory set to true, the archive holds one top-level folder
                // named after the mod, for example MyMod\install.xml.
                ZipFile.CreateFromDirectory(realfolder.FullName, target, CompressionLevel.SmallestSize, true);
                Directory.Delete(realfolder.FullName, true);
            }
            else
            {
                // Unlike Directory.Move, this also moves the folder onto another drive.
                Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(realfolder.FullName, target);
            }
        }

        /// <summary>
        /// Writes install.xml at the root of the build folder: the mod details, then three
        /// FileReplacement entries that each pair a game path with a path inside the build folder.
        /// The XML declaration is left out here, unlike in the two .ymt files.
        /// </summary>
        private void CreateModFile(string directory)
        {
            XmlWriterSettings settings = new()
            {
                Indent = true,
                IndentChars = "   ",
                CloseOutput = true,
                OmitXmlDeclaration = true
            };
            using (var xmlWriter = XmlWriter.Create(directory + "\\install.xml", settings))
            {
                xmlWriter.WriteStartElement("EasyInstall");

                xmlWriter.WriteElementString("Name", Name);
                xmlWriter.WriteElementString("Author", Author);
                xmlWriter.WriteElementString("Version", Version.ToString());
                // A null Link still yields an empty Link element, so the element is always
                // present.
                if (Link != null)
                {
                    xmlWriter.WriteElementString("Link", Link);
                }
                else
                {
                    xmlWriter.WriteElementString("Link", "");
                }
                xmlWriter.WriteElementString("Metadata", Metadata);

                xmlWriter.WriteStartElement("Resources");

                xmlWriter.WriteStartElement("Resource");

                xmlWriter.WriteStartElement("FileReplacement");

                // The images folder that Export fills replaces the game's loading_screen_images
                // folder.
                xmlWriter.WriteElementString("GamePath", "platform:/data/ui/loading_screen_images");
                xmlWriter.WriteElementString("FilePath", "loading_screen_images");

                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("FileReplacement");

                xmlWriter.WriteElementString("GamePath", "update:/x64/data/ui/locationbasedloadingscreendata.ymt");
                xmlWriter.WriteElementString("FilePath", "locationbasedloadingscreendata.ymt");


                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("FileReplacement");

                // The patch file is replaced by donotedit.ymt, which holds no slides.
                xmlWriter.WriteElementString("GamePath", "update:/x64/data/ui/locationbasedloadingscreendata_patch.ymt");
                xmlWriter.WriteElementString("FilePath", "donotedit.ymt");


                // These close the third FileReplacement, then Resource, Resources and EasyInstall
                // in turn.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();

                xmlWriter.Flush();
            }
        }

        /// <summary>
        /// Writes one Item per image under Slides, in Images order, then renames the root element
        /// by text replacement once the writer is closed.
        /// </summary>
        private void GenerateLoadingScreenFile(string directory)
        {
            XmlWriterSettings settings = new()
            {
                Indent = true,
                IndentChars = "   ",
                CloseOutput = true
            };
            using (var xmlWriter = XmlWriter.Create(directory + "\\locationbasedloadingscreendata.ymt", settings))
            {
                xmlWriter.WriteStartElement("tempname");
                xmlWriter.WriteStartElement("Slides");

                foreach (RDR2Image image in Images)
                {
                    xmlWriter.WriteStartElement("Item");

                    // Matches the base name of the file Export placed in loading_screen_images,
                    // whether it was copied or re-encoded as .jpg.
                    xmlWriter.WriteElementString("TextureName", Path.GetFileNameWithoutExtension(image.ImagePath));

                    xmlWriter.WriteStartElement("OnscreenDuration");
                    // Converts seconds to whole milliseconds: a ScreenTime of 10 gives 10000 and
                    // 2.5 gives 2500. Midpoints round to even, so 0.0025 seconds gives 2.
                    xmlWriter.WriteAttributeString("value", Math.Round(image.ScreenTime * 1000).ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("Position");
                    // Coordinates are rounded to whole numbers and given a fixed .00000000 suffix,
                    // so an X of 123.6 is written as 124.00000000.
                    xmlWriter.WriteAttributeString("x", Math.Round(image.Position.X).ToString(CultureInfo.InvariantCulture) + ".00000000");
                    xmlWriter.WriteAttributeString("y", Math.Round(image.Position.Y).ToString(CultureInfo.InvariantCulture) + ".00000000");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("Radius");
                    xmlWriter.WriteAttributeString("value", Math.Round(image.Radius).ToString(CultureInfo.InvariantCulture) + ".00000000");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("Tags");
                    foreach (string tag in image.Tags)
                    {
                        xmlWriter.WriteElementString("Item", tag);
                    }
                    xmlWriter.WriteEndElement();

                    // District is written as text exactly as stored, and the constructor default
                    // is UNKNOWN.
                    xmlWriter.WriteElementString("DistrictHash", image.District);

                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();

                xmlWriter.WriteElementString("TextureDataPath", "platform:/data/ui/loading_screen_images.rpf");

                xmlWriter.WriteEndElement();
                xmlWriter.Flush();

            }
            // The root is written as tempname and replaced afterwards because the real root name
            // starts with a digit, which XmlWriter rejects as an element name.
            string text = File.ReadAllText(directory + "\\locationbasedloadingscreendata.ymt");
            text = text.Replace("tempname", "0x2B5BC4AA");
            File.WriteAllText(directory + "\\locationbasedloadingscreendata.ymt", text);
        }

        /// <summary>
        /// Writes donotedit.ymt with the same root and TextureDataPath as the main file but an
        /// empty Slides element, and install.xml maps it onto the patch file.
        /// </summary>
        private void GenerateEmptyLoadingScreenFile(string directory)
        {
            XmlWriterSettings settings = new()
            {
                Indent = true,
                IndentChars = "   ",
                CloseOutput = true
            };
            using (var xmlWriter = XmlWriter.Create(directory + "\\donotedit.ymt", settings))
            {
                xmlWriter.WriteStartElement("tempname");
                xmlWriter.WriteStartElement("Slides");

                xmlWriter.WriteEndElement();

                xmlWriter.WriteElementString("TextureDataPath", "platform:/data/ui/loading_screen_images.rpf");

                xmlWriter.WriteEndElement();
                xmlWriter.Flush();

            }
            string text = File.ReadAllText(directory + "\\donotedit.ymt");
            text = text.Replace("tempname", "0x2B5BC4AA");
            File.WriteAllText(directory + "\\donotedit.ymt", text);
        }

        /// <summary>
        /// Returns the first installed encoder whose MIME type matches exactly, or null when none
        /// does, and Export assumes the JPEG encoder exists.
        /// </summary>
        private static ImageCodecInfo? GetEncoderInfo(string mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
    }
}
