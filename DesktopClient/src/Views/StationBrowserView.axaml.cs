/*
 * Declares a user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using DesktopClient.ViewModels;

namespace DesktopClient.Views;

public partial class StationBrowserView : UserControl
{
    public StationBrowserView()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
