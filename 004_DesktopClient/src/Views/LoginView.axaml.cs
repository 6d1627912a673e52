using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DesktopClient.Views;

public class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With loadXaml false the markup is skipped, so no child controls exist.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
