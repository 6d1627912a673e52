/*
 * Code-behind for the profile view, which only loads its markup.
 */
using Avalonia.Controls;

namespace DesktopClient.Views;

public partial class UserProfileView : UserControl
{
    public UserProfileView()
    {
        InitializeComponent();
    }
}
