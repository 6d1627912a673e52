using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using DesktopClient.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stubs.ControlPlane;

[assembly: AvaloniaTestApplication(typeof(DesktopClient.Tests.ClientRun))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopClient.Tests;

/// <summary>
/// One launch of the program as Program joins it: its container, App's start-up and the main
/// window, shown on the headless platform against a control plane on 127.0.0.1.
/// </summary>
internal sealed class ClientRun : IAsyncDisposable
{
    private static readonly string DataRoot = Path.Combine(Path.GetTempPath(), $"desktopclient-tests-{Environment.ProcessId}");

    private ClientRun(IHost host, MainWindow window)
    {
        Host = host;
        Window = window;
    }

    public IHost Host { get; }
    public MainWindow Window { get; }
    public MainViewModel Main => (MainViewModel)Window.DataContext!;

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Keeps settings, credentials and agent data of the runs in a folder of this test process.</summary>
    [ModuleInitializer]
    internal static void UsePrivateDataFolders()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataRoot, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataRoot, "data"));
    }

    /// <summary>Forgets what earlier runs saved, as on a machine where the program never ran.</summary>
    public static void ForgetSavedState()
    {
        if (Directory.Exists(DataRoot))
            Directory.Delete(DataRoot, recursive: true);
        // For a folder that does not exist .NET names an empty path, and the program would then
        // save into the working directory.
        Directory.CreateDirectory(Path.Combine(DataRoot, "config"));
        Directory.CreateDirectory(Path.Combine(DataRoot, "data"));
    }

    /// <summary>Builds the container; later settings override the ones before them.</summary>
    public static IHost CreateHost(string baseUrl, params string[] settings)
        => Program.CreateHost([$"--Api:BaseUrl={baseUrl}", "--Upnp:Enabled=false", "--Upnp:SearchEndpoint=127.0.0.1:9", .. settings]);

    public static ClientRun Start(string baseUrl, params string[] settings)
    {
        var host = CreateHost(baseUrl, settings);
        var app = (App)Application.Current!;
        app.Services = host.Services;
        var window = app.OpenMainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return new ClientRun(host, window);
    }

    /// <summary>Signs in through the sign-in screen, answering a two-factor challenge with the code sent.</summary>
    public async Task SignInAsync(ControlPlaneServer controlPlane, string email, string password)
    {
        var codes = new List<string>();
        void OnCode(string to, string code) { lock (codes) codes.Add(code); }
        controlPlane.CodeSent += OnCode;
        try
        {
            var login = Main.Login;
            login.Email = email;
            login.Password = password;
            if (!await login.LoginCommand.Execute())
            {
                lock (codes) login.TwoFactorCode = codes[^1];
                Assert.True(await login.VerifyTwoFactorCommand.Execute());
            }
            await Until(() => Main.CurrentView is StationBrowserViewModel && Main.StationBrowser.Stations.Any());
        }
        finally
        {
            controlPlane.CodeSent -= OnCode;
        }
    }

    public T Service<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>Lets the UI thread run until the condition holds, for at most ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition())
                return;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not hold within 10 s");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        await ((IAsyncDisposable)Host.Services).DisposeAsync();
    }
}
