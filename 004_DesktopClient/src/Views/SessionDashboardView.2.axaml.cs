using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DesktopClient.Converters;

namespace DesktopClient.Views;

public partial class SessionDashboardView : UserControl
{
    public SessionDashboardView()
    {
        InitializeComponent();
        // Keys must match the resource names the layout uses for these converters.
        Resources["BoolToColorConverter"] = new BoolToColorConverter();
        Resources["SecondsToTimeConverter"] = new SecondsToTimeConverter();
    }
}
