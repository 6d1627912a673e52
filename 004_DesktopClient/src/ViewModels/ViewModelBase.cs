using ReactiveUI;

namespace DesktopClient.ViewModels;

/// <summary>
/// Base class for all view models using ReactiveUI.
/// </summary>
public class ViewModelBase : ReactiveObject
{
}
