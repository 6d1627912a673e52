/*
 * Code-behind for an Avalonia user control whose content comes from markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DesktopClient.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the control's content from its markup.
        InitializeComponent();
    }
}
