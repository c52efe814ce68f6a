using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RDR2LoadingScreenGenerator.Backend;
namespace RDR2LoadingScreenGenerator
{
    /// <summary>
    /// The program's one window: the mod's details, its slides and the selected slide's values,
    /// and the export.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Mod mod;

        /// <summary>
        /// The Mod is created here, on the UI thread, so that its dispatcher is the UI's.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            mod = new();
            SlideList.ItemsSource = mod.Images;
        }

        private void AddImages_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                Multiselect = true,
                Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };
            if (dialog.ShowDialog(this) == true)
            {
                mod.AddImages(dialog.FileNames);
            }
        }

        /// <summary>
        /// Shows the selected slide's values in the slide's text boxes.
        /// </summary>
        private void SlideList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SlideList.SelectedItem is RDR2Image image)
            {
                ScreenTimeBox.Text = image.ScreenTime.ToString();
                PositionXBox.Text = image.Position.X.ToString();
                PositionYBox.Text = image.Position.Y.ToString();
                RadiusBox.Text = image.Radius.ToString();
                TagsBox.Text = string.Join(", ", image.Tags);
                DistrictBox.Text = image.District;
            }
        }

        /// <summary>
        /// Stores the slide's text boxes into the selected slide. A number that doesn't parse
        /// leaves the value as it was.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (SlideList.SelectedItem is not RDR2Image image)
            {
                return;
            }
            if (float.TryParse(ScreenTimeBox.Text, out float screenTime))
            {
                image.ScreenTime = screenTime;
            }
            if (float.TryParse(PositionXBox.Text, out float x))
            {
                image.Position.X = x;
            }
            if (float.TryParse(PositionYBox.Text, out float y))
            {
                image.Position.Y = y;
            }
            if (float.TryParse(RadiusBox.Text, out float radius))
            {
                image.Radius = radius;
            }
            image.Tags = TagsBox.Text.Split(',', StringSplitOptions.TrimEntries);
            image.District = DistrictBox.Text;
        }

        /// <summary>
        /// Stores the mod's details, then exports into the folder the user picks. A version that
        /// doesn't parse leaves Version as it was.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            mod.Name = NameBox.Text;
            mod.Author = AuthorBox.Text;
            if (Version.TryParse(VersionBox.Text, out Version? version))
            {
                mod.Version = version;
            }
            mod.Link = LinkBox.Text;
            mod.Metadata = MetadataBox.Text;
            OpenFolderDialog dialog = new();
            if (dialog.ShowDialog(this) == true)
            {
                mod.Export(CompressBox.IsChecked == true, dialog.FolderName);
            }
        }
    }
}
