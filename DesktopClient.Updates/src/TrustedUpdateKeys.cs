namespace DesktopClient.Updates;

/// <summary>
/// The release-signing public keys this build accepts a manifest from. Committed rather than read
/// from the environment: the value changes on key rotation, which is a source change a reviewer sees
/// — an env var configured wrong by an operator never is.
/// </summary>
public static class TrustedUpdateKeys
{
    /// <summary>The key current releases are signed with.</summary>
    public const string Active =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpH3argr7BeGCWRKnkv3C+fgNdMJHvW3kIqvsnIHsKmQYDLKasrZXiOaUqeci80l7nzHUfjqkoE6bg8NAXyBhjw==";

    /// <summary>The key the current release key authorises to replace it.</summary>
    public const string Successor =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErvWTRvaEoj8djm6l6jQtW5Tab7sf/gfTq90OEsmkCtKqVqBNm3BKLcVwrnfMDkzZ+XbIhkeC0BAsIDh+bita2g==";

    /// <remarks>
    /// ROTATION PROCEDURE — a signed manifest must stay installable after its key is retired. To
    /// replace a key: generate the successor, keep both in this list across one full release cycle
    /// so either can sign, then remove the old one. The matching private keys never belong in this
    /// file.
    /// </remarks>
    public static IReadOnlyList<string> Published { get; } = [Active, Successor];
}
