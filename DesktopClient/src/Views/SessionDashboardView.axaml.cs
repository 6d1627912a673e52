using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DesktopClient.Converters;

namespace DesktopClient.Views;

public partial class SessionDashboardView : UserControl
{
    public SessionDashboardView()
    {
        // Keys must match the resource names the layout uses for these converters; they are set
        // before the layout loads so its static resource lookups find them.
        Resources["BoolToColorConverter"] = new BoolToColorConverter();
        Resources["SecondsToTimeConverter"] = new SecondsToTimeConverter();
        // Loads the markup layout; named controls stay unset until this runs.
        InitializeComponent();
    }
}
