/*
 * Stores login credentials, a trusted-device token and a station agent key as separate
 * AES-encrypted files in the user's roaming application data folder, with the AES key kept in a
 * file beside them. Every public method runs under one instance lock. Saves go through Encrypt and
 * loads through Decrypt, and both fetch or create the same key through GetOrCreateKey. Loads turn
 * any read, decrypt or parse failure into an empty result and delete the offending file, so a lost
 * key file makes earlier files vanish on their next load instead of raising an error.
 */
namespace DesktopClient.Services;

public sealed class CredentialStorage : ICredentialStorage
{
    private static readonly string AppDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RemoteFlex");
    private static readonly string CredentialsFile = Path.Combine(AppDataPath, "credentials.dat");
    private static readonly string KeyFile = Path.Combine(AppDataPath, ".key");
    private static readonly string TrustedDeviceFile = Path.Combine(AppDataPath, "trusted_device.dat");

    private readonly object _lock = new();

    public void SaveCredentials(string email, string password)
    {
        lock (_lock)
        {
            EnsureDirectoryExists();

            var credentials = new StoredCredentials
            {
                Email = email,
                Password = password,
                SavedAt = DateTimeOffset.UtcNow
            };

            // Credentials are serialised to JSON together with the save time, then encrypted as
            // one blob that overwrites any earlier file.
            var json = System.Text.Json.JsonSerializer.Serialize(credentials);
            var encrypted = Encrypt(System.Text.Encoding.UTF8.GetBytes(json));
            File.WriteAllBytes(CredentialsFile, encrypted);
        }
    }

    public (string? Email, string? Password) LoadCredentials()
    {
        lock (_lock)
        {
            if (!File.Exists(CredentialsFile))
                return (null, null);

            try
            {
                var encrypted = File.ReadAllBytes(CredentialsFile);
                var decrypted = Decrypt(encrypted);
                var json = System.Text.Encoding.UTF8.GetString(decrypted);
                var credentials = System.Text.Json.JsonSerializer.Deserialize<StoredCredentials>(json);

                // A file that decrypts to the JSON literal null ends here and is kept, unlike on
                // the failure path below.
                if (credentials is null)
                    return (null, null);

                return (credentials.Email, credentials.Password);
            }
            catch
            {
                // Any failure, such as a file cut short or written with a different key, removes
                // the file, so later calls report no saved credentials.
                TryDeleteFile(CredentialsFile);
                return (null, null);
            }
        }
    }

    public void ClearCredentials()
    {
        lock (_lock)
        {
            TryDeleteFile(CredentialsFile);
        }
    }

    public bool HasSavedCredentials()
    {
        lock (_lock)
        {
            // Checks only that the file exists; a file that would fail to decrypt still counts
            // until LoadCredentials deletes it.
            return File.Exists(CredentialsFile);
        }
    }

    private byte[] Encrypt(byte[] data)
    {
        var key = GetOrCreateKey();
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        // A fresh random IV on each call means that saving the same data twice produces different
        // bytes.
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();
        var encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);

        // The output is the IV followed by the ciphertext. With the default CBC mode and PKCS7
        // padding, 20 bytes of input pad to 32 bytes of ciphertext, so the file is 16 + 32 = 48
        // bytes.
        var result = new byte[aes.IV.Length + encrypted.Length];
        aes.IV.CopyTo(result, 0);
        encrypted.CopyTo(result, aes.IV.Length);

        return result;
    }

    private byte[] Decrypt(byte[] data)
    {
        var key = GetOrCreateKey();
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;

        // Reads back the layout Encrypt writes: the first 16 bytes, one AES block, are the IV and
        // the rest is ciphertext. Data shorter than 16 bytes makes these copies throw, and the
        // load methods catch that.
        var iv = new byte[16];
        Array.Copy(data, 0, iv, 0, 16);
        aes.IV = iv;

        var encrypted = new byte[data.Length - 16];
        Array.Copy(data, 16, encrypted, 0, encrypted.Length);

        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    private byte[] GetOrCreateKey()
    {
        EnsureDirectoryExists();

        // An existing key file is used as it is; AES accepts only 16, 24 or 32 byte keys, so any
        // other length makes the Key assignment in Encrypt or Decrypt throw.
        if (File.Exists(KeyFile))
        {
            return File.ReadAllBytes(KeyFile);
        }

        // A new 32-byte key selects AES-256; once it is created, any .dat file written under an
        // earlier key can no longer be decrypted.
        var key = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(key);
        // The file is created for its owner alone, so no one else can read the key beside the
        // .dat files: on Windows with an access list of the current user that inherits nothing,
        // elsewhere with owner read and write only.
        if (OperatingSystem.IsWindows())
        {
            var security = new System.Security.AccessControl.FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            using var stream = new FileInfo(KeyFile).Create(FileMode.Create,
                System.Security.AccessControl.FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, security);
            stream.Write(key);
        }
        else
        {
            using var stream = new FileStream(KeyFile, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            stream.Write(key);
        }

        return key;
    }

    private static void EnsureDirectoryExists()
    {
        if (!Directory.Exists(AppDataPath))
        {
            Directory.CreateDirectory(AppDataPath);
        }
    }

    /// <summary>
    /// Deletion errors are swallowed so that a failed load still returns its empty result instead
    /// of throwing.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Ignore file deletion errors
        }
    }

    public void SaveTrustedDeviceToken(string token)
    {
        lock (_lock)
        {
            EnsureDirectoryExists();
            // The token and the station agent key are encrypted as raw UTF-8 text, without the
            // JSON wrapper the credentials use.
            var encrypted = Encrypt(System.Text.Encoding.UTF8.GetBytes(token));
            File.WriteAllBytes(TrustedDeviceFile, encrypted);
        }
    }

    public string? LoadTrustedDeviceToken()
    {
        lock (_lock)
        {
            if (!File.Exists(TrustedDeviceFile))
                return null;

            try
            {
                var encrypted = File.ReadAllBytes(TrustedDeviceFile);
                var decrypted = Decrypt(encrypted);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                try { File.Delete(TrustedDeviceFile); } catch { }
                return null;
            }
        }
    }

    public void ClearTrustedDeviceToken()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(TrustedDeviceFile))
                    File.Delete(TrustedDeviceFile);
            }
            catch { }
        }
    }

    #region Station Agent Key Storage

    /// <summary>
    /// Static initialisers run in textual order, and AppDataPath is declared earlier in the class,
    /// so it is already set when this path is built.
    /// </summary>
    private static readonly string StationAgentKeyFile = Path.Combine(AppDataPath, "station_agent.dat");

    public void SaveStationAgentKey(string agentKey)
    {
        lock (_lock)
        {
            EnsureDirectoryExists();
            var encrypted = Encrypt(System.Text.Encoding.UTF8.GetBytes(agentKey));
            File.WriteAllBytes(StationAgentKeyFile, encrypted);
        }
    }

    public string? LoadStationAgentKey()
    {
        lock (_lock)
        {
            if (!File.Exists(StationAgentKeyFile))
                return null;

            try
            {
                var encrypted = File.ReadAllBytes(StationAgentKeyFile);
                var decrypted = Decrypt(encrypted);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                // After a failed decrypt, LoadStationAgentKey returns null until
                // SaveStationAgentKey writes a key again.
                try { File.Delete(StationAgentKeyFile); } catch { }
                return null;
            }
        }
    }

    public void ClearStationAgentKey()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(StationAgentKeyFile))
                    File.Delete(StationAgentKeyFile);
            }
            catch { }
        }
    }

    #endregion

    private sealed class StoredCredentials
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public DateTimeOffset SavedAt { get; set; }
    }
}
