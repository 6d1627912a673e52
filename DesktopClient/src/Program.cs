/*
 * Builds a generic host that holds logging, the control-plane HTTP client and the app's services,
 * then runs the Avalonia desktop UI and hands it the host's service provider. Main reads the
 * --debug switch itself and removes it from the arguments given to the host builder. Any exception
 * that escapes host building or the UI run is appended to a log file in the temp directory and
 * ends the process with exit code 1.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using DesktopClient.Tunnel;
using DesktopClient.Updates;
using DesktopClient.ViewModels;
using ConnectivityPlane.Tunnel.Crypto;
using ConnectivityPlane.UPnP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DesktopClient;

internal static class Program
{
    /// <summary>
    /// The same name is used to register the configured client and to create it for
    /// ControlPlaneApiClient, so the two must match.
    /// </summary>
    private const string ControlPlaneHttpClientName = "controlplane";

    // Set from --debug at startup
    internal static bool IsDebugMode { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // The match ignores case. The full argument list, --debug included, still goes to
        // StartWithClassicDesktopLifetime.
        IsDebugMode = args.Contains("--debug", StringComparer.OrdinalIgnoreCase);

        try
        {
            // --debug is the program's own switch; handed to the configuration it would take the
            // next argument as its value.
            var host = CreateHost(args.Where(a => !a.Equals("--debug", StringComparison.OrdinalIgnoreCase)).ToArray());
            return BuildAvaloniaApp()
                .AfterSetup(builder =>
                {
                    // AfterSetup runs once Avalonia has created the application instance. If that
                    // instance is not App, Services is never assigned.
                    if (builder.Instance is App app)
                    {
                        app.Services = host.Services;
                    }
                })
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Appending rather than overwriting keeps earlier startup failures in the same file.
            var logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RemoteFlex_DesktopClient_Error.log");
            var message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Fatal error during startup:\n{ex}\n\n";
            // Writing the log can itself throw; the empty catch swallows that so exit code 1 is
            // still returned.
            try
            {
                System.IO.File.AppendAllText(logPath, message);
                Console.Error.WriteLine("Fatal error! Log saved to: " + logPath);
                Console.Error.WriteLine(ex.ToString());
            }
            catch { }
            return 1;
        }
    }

    private static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUI()
            .LogToTrace()
            .With(new Avalonia.X11PlatformOptions { WmClass = "syvevo" });

    internal static IHost CreateHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // This one instance is both added as a logging provider and registered as a singleton, so
        // services that resolve it get the provider that actually receives the log entries.
        var loggerProvider = new InMemoryLoggerProvider(2000);
        // The default providers are removed first so that only debug, console and the in-memory
        // provider receive output.
        builder.Logging.ClearProviders();
        builder.Logging.AddDebug();
        builder.Logging.AddConsole();
        builder.Logging.AddProvider(loggerProvider);
        builder.Logging.SetMinimumLevel(LogLevel.Information);

        // Suppress debug logging for noisy listeners
        builder.Logging.AddFilter("DesktopClient.Tunnel.DiscoveryChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.RuntimeChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.TcpChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.AudioRxChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.WaterfallChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.FFTChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.MeterChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Tunnel.TxChannelAdapter", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Orchestration.ClientTxAudioListener", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Orchestration.LocalDiscoveryBroadcaster", LogLevel.Warning);
        builder.Logging.AddFilter("DesktopClient.Services.UpnpManager", LogLevel.Warning);
        builder.Logging.AddFilter("System.Net.Http", LogLevel.Warning);

        builder.Services.AddHttpClient(ControlPlaneHttpClientName, client =>
        {
            // This is read when the client is created, not at registration. A missing key falls
            // back to the default URL, and a value that is not an absolute URI makes the Uri
            // constructor throw.
            var baseUrl = builder.Configuration["Api:BaseUrl"] ?? "https://syvevo.com";
            client.BaseAddress = new Uri(baseUrl);
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-Client-Version", ClientIdentity.HeaderValue);
        });

        // A factory is used so the client comes from the named configuration. GetService lets the
        // logger be null where GetRequiredService would throw.
        builder.Services.AddSingleton(sp =>
            new ControlPlaneApiClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(ControlPlaneHttpClientName),
                sp.GetService<ILogger<ControlPlaneApiClient>>()));

        builder.Services.AddSingleton(loggerProvider);
        builder.Services.AddSingleton<IAppSettingsService, AppSettingsService>();
        builder.Services.AddSingleton<ICredentialStorage, CredentialStorage>();
        builder.Services.AddSingleton<INoiseHandshakeFactory, RealNoiseHandshakeFactory>();
        builder.Services.AddSingleton<TunnelOrchestrator>();
        builder.Services.AddSingleton<BridgeManager>();
        builder.Services.AddSingleton<SmartSdrClient>();

        builder.Services.Configure<UpnpOptions>(builder.Configuration.GetSection("Upnp"));
        builder.Services.AddSingleton<IUpnpService, UpnpService>();
        builder.Services.AddSingleton<UpnpManager>();

        builder.Services.AddSingleton<IStationAgentManager, StationAgentManager>();
        builder.Services.AddSingleton<ChatService>();
        // DesktopUpdates.Create runs on the first resolve of AppUpdates, using configuration,
        // saved settings and the logger factory.
        builder.Services.AddSingleton(sp => new AppUpdates(
            DesktopUpdates.Create(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IAppSettingsService>(),
                sp.GetRequiredService<ILoggerFactory>())));
        builder.Services.AddSingleton<UpdateStatusViewModel>();
        builder.Services.AddSingleton<MainViewModel>();
        // Each resolve of a transient view model creates a new instance, while MainViewModel,
        // UpdateStatusViewModel and ChatViewModel are shared singletons.
        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<StationBrowserViewModel>();
        builder.Services.AddTransient<SessionDashboardViewModel>();
        builder.Services.AddTransient<UserProfileViewModel>();
        builder.Services.AddTransient<StationAgentViewModel>();
        builder.Services.AddSingleton<ChatViewModel>();

        return builder.Build();
    }
}
