using System.Windows;
using GarviTor.WPF.DragDrop;

namespace GarviTor.Revo.GardaNia.ImageProcessor
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>Hands the files and folders dropped on a panel to the panel's view model.</summary>
        private void OnFileDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] filePaths
                && ((FrameworkElement)sender).DataContext is IFileDragDropTarget target)
            {
                target.OnFileDrop(sender, filePaths);
                e.Handled = true;
            }
        }
    }
}
