/*
 * Keeps a handful of application settings in memory and mirrors them to a JSON file under the
 * user's roaming application data folder. The constructor loads the file once. After that, each
 * property getter reads the in-memory object, and each setter changes it and immediately rewrites
 * the whole file. Read and write failures never reach the caller: a bad or missing file yields
 * defaults, and a failed save leaves the change only in memory.
 */
namespace DesktopClient.Services;

public sealed class AppSettingsService : IAppSettingsService
{
    private static readonly string AppDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RemoteFlex");
    private static readonly string SettingsFile = Path.Combine(AppDataPath, "settings.json");

    private readonly object _lock = new();
    /// <summary>
    /// Replaced by the constructor's Load result; this initializer only covers the moment before
    /// that assignment.
    /// </summary>
    private AppSettings _settings = new();

    public AppSettingsService()
    {
        _settings = Load();
    }

    public bool LocalSmartSdrMode
    {
        get => _settings.LocalSmartSdrMode;
        // Each setter serialises every setting, so setting three properties in a row writes the
        // file three times.
        set { _settings.LocalSmartSdrMode = value; Save(); }
    }

    public bool StationAgentEnabled
    {
        get => _settings.StationAgentEnabled;
        set { _settings.StationAgentEnabled = value; Save(); }
    }

    public string StationAgentStationId
    {
        get => _settings.StationAgentStationId;
        set { _settings.StationAgentStationId = value; Save(); }
    }

    public string StationAgentStationName
    {
        get => _settings.StationAgentStationName;
        set { _settings.StationAgentStationName = value; Save(); }
    }

    public string StationAgentRadioSerial
    {
        get => _settings.StationAgentRadioSerial;
        set { _settings.StationAgentRadioSerial = value; Save(); }
    }

    public string StationAgentRadioIp
    {
        get => _settings.StationAgentRadioIp;
        set { _settings.StationAgentRadioIp = value; Save(); }
    }

    public bool CheckForUpdates
    {
        get => _settings.CheckForUpdates;
        set { _settings.CheckForUpdates = value; Save(); }
    }

    private AppSettings Load()
    {
        lock (_lock)
        {
            // No file yet, as on a first run, gives the defaults, among them CheckForUpdates set
            // to true.
            if (!File.Exists(SettingsFile)) return new AppSettings();

            try
            {
                var json = File.ReadAllText(SettingsFile);
                return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                // Unreadable text or malformed JSON is treated like a missing file; the bad file
                // stays on disk until the next Save overwrites it.
                return new AppSettings();
            }
        }
    }

    private void Save()
    {
        lock (_lock)
        {
            try
            {
                if (!Directory.Exists(AppDataPath)) Directory.CreateDirectory(AppDataPath);
                var json = System.Text.Json.JsonSerializer.Serialize(_settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsFile, json);
            }
            catch
            {
                // ignore
            }
        }
    }

    private sealed class AppSettings
    {
        public bool LocalSmartSdrMode { get; set; }
        public bool StationAgentEnabled { get; set; }
        public string? StationAgentStationId { get; set; }
        public string? StationAgentStationName { get; set; }
        public string? StationAgentRadioSerial { get; set; }
        public string? StationAgentRadioIp { get; set; }
        /// <summary>
        /// Defaults to true, and System.Text.Json keeps this initializer value when the key is
        /// absent from a file written without it.
        /// </summary>
        public bool CheckForUpdates { get; set; } = true;
    }
}
