/*
 * Another two-factor method the user can choose, with an optional destination.
 */
namespace DesktopClient.Api;
public sealed record TwoFactorAlternative(
    string Method,
    string? Destination);
