using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DesktopClient.Services;
using DesktopClient.Updates;
using DesktopClient.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopClient;

public partial class App : Application
{
    /// <summary>
    /// The program's service container, assigned by Program after Avalonia's setup step.
    /// </summary>
    public IServiceProvider Services { get; set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Opens the main window; on exit the container disposes every service it built.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = OpenMainWindow();
            desktop.Exit += (_, _) =>
                Task.Run(() => ((IAsyncDisposable)Services).DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Creates the main window on its view model and starts the background parts: update checks,
    /// router port mappings and a station agent left enabled by the previous run.
    /// </summary>
    internal MainWindow OpenMainWindow()
    {
        var window = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        Services.GetRequiredService<AppUpdates>().Coordinator?.Start();
        _ = Services.GetRequiredService<UpnpManager>().InitializeAsync();
        _ = Services.GetRequiredService<IStationAgentManager>().AutoStartAsync();
        return window;
    }
}
