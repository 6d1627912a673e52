using Avalonia.Controls;

namespace DesktopClient.Views;

public partial class SessionDashboardView : UserControl
{
    public SessionDashboardView()
    {
        // Loads the markup layout; named controls stay unset until this runs.
        InitializeComponent();
    }
}
