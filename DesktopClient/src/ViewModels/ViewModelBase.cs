using ReactiveUI;

[assembly: PropertyChanged.FilterType("DesktopClient.ViewModels.")]

namespace DesktopClient.ViewModels;

/// <summary>
/// Base class for all view models using ReactiveUI.
/// </summary>
public class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// Raises the change through ReactiveUI, so WhenAnyValue sees every [Reactive] property.
    /// </summary>
    protected void OnPropertyChanged(string propertyName) => this.RaisePropertyChanged(propertyName);
}
