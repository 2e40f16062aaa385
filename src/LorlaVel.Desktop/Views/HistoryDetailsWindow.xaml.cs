/*
 * Shows a history entry in a dialog owned by the given window: an image entry as a uniformly
 * scaled picture, otherwise its text in a read-only wrapping text box.
 */
using System;
using System.Windows.Media.Imaging;

namespace LorlaVel.Desktop.Views;

public partial class HistoryDetailsWindow : System.Windows.Window
{
    internal HistoryDetailsWindow(LorlaVel.Core.Models.HistoryItem item, System.Windows.Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // Any non-null path is treated as an image and must form an absolute Uri, such as a full
        // file path.
        if (item.ImagePath != null)
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not held open while the
            // window shows it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(item.ImagePath);
            image.EndInit();
            DetailsContent.Content = new System.Windows.Controls.Image
            {
                Source = image,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
        }
        else
            DetailsContent.Content = new System.Windows.Controls.TextBox
            {
                Text = item.Text,
                IsReadOnly = true,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
            };
    }
}
