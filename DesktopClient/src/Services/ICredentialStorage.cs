/*
 * Defines storage for three separately cleared secrets: an email and password pair, a trusted
 * device token and a station agent key, each with save, load and clear.
 */
namespace DesktopClient.Services;

public interface ICredentialStorage
{
    void SaveCredentials(string email, string password);
    (string? Email, string? Password) LoadCredentials();
    void ClearCredentials();
    bool HasSavedCredentials();

    // Trusted device token
    void SaveTrustedDeviceToken(string token);
    string? LoadTrustedDeviceToken();
    void ClearTrustedDeviceToken();

    // Station Agent key
    void SaveStationAgentKey(string agentKey);
    string? LoadStationAgentKey();
    void ClearStationAgentKey();
}
