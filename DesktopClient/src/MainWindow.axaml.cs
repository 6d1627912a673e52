using System;
using Avalonia.Controls;

namespace DesktopClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the window from its markup, then on Linux and macOS sets the icon from a bundled
    /// asset.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Set the window icon explicitly on Linux and macOS.
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            // Any failure while opening or decoding the asset is swallowed, so the window keeps
            // its default icon rather than failing to construct.
            try
            {
                var uri = new Uri("avares://DesktopClient/Assets/logo.png");
                using var stream = Avalonia.Platform.AssetLoader.Open(uri);
                Icon = new WindowIcon(stream);
            }
            catch { }
        }
    }
}
