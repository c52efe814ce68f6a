using System.Windows;
namespace RDR2LoadingScreenGenerator
{
    /// <summary>
    /// The program's one window.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
