/*
 * Code-behind for an Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using DesktopClient.Api;
using DesktopClient.Converters;

namespace DesktopClient.Views;

public partial class StationAgentView : UserControl
{
    public StationAgentView()
    {
        // Builds the control tree from the markup; named children are unavailable before this
        // call.
        InitializeComponent();
    }
}
