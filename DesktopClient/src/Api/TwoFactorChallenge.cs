/*
 * Holds a pending two-factor challenge as the client shows it: the active method, where a code was
 * sent, the other methods on offer and an optional notice. Prompt text, field label, watermark and
 * whether a resend is offered are all worked out from the active method. SwitchedLocallyTo builds
 * a new record for the authenticator-app or recovery-code method, moving the current method into
 * the alternatives. IsPlausibleCode checks only the shape of typed input for the active method.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DesktopClient.Api;
/// <summary>
/// The desktop-client projection of a pending two-factor challenge.
/// </summary>
public sealed record TwoFactorChallenge
{
    /// <summary>
    /// Any method string other than these four takes the e-mail branches of PromptText and
    /// LabelFor.
    /// </summary>
    public const string Email = "email";
    public const string Sms = "sms";
    public const string Totp = "totp";
    public const string Recovery = "recovery";

    /// <summary>
    /// A default instance is an e-mail challenge with no alternatives.
    /// </summary>
    public TwoFactorChallenge()
    {
        Method = Email;
        Alternatives = Array.Empty<TwoFactorAlternative>();
    }

    public string Method { get; init; }

    public string? Destination { get; init; }

    public IReadOnlyList<TwoFactorAlternative> Alternatives { get; init; }

    public string? Notice { get; init; }

    public string PromptText =>
        Method switch
        {
            Sms => Destination is {} sms ? $"We sent a code by SMS to {sms}" : "We sent a code by SMS to your phone",
            Totp => "Enter the 6-digit code from your authenticator app",
            Recovery => "Enter one of your recovery codes. Each code works once.",
            _ => Destination is {} destination ? $"We sent a 6-digit code by e-mail to {destination}" : "We sent a 6-digit code to your e-mail address",
        };

    public string CodeLabel => Method == Recovery ? "Recovery code" : "Code";

    public string CodeWatermark => Method == Recovery ? "xxxx-xxxx-xxxx-xxxx" : "000000";

    /// <summary>
    /// Only e-mail and SMS report true, so authenticator and recovery challenges offer no resend.
    /// </summary>
    public bool CanResend => Method is Email or Sms;

    public static string LabelFor(TwoFactorAlternative alternative) =>
        alternative.Method switch
        {
            Sms => alternative.Destination is {} sms ? $"Send by SMS to {sms}" : "Send by SMS instead",
            Totp => "Use authenticator app",
            Recovery => "Use a recovery code",
            _ => "Send by e-mail instead",
        };

    public TwoFactorChallenge? SwitchedLocallyTo(string method)
    {
        // Any other method, including e-mail and SMS, gives null, and so does a method missing
        // from Alternatives.
        if (method is not (Totp or Recovery))
        {
            return null;
        }

        var target = Alternatives.FirstOrDefault(a => a.Method == method);
        if (target is null)
        {
            return null;
        }

        // For example, on an e-mail challenge offering SMS and TOTP, switching to TOTP gives
        // alternatives [email, sms]. A method not in this array has index -1 and sorts first.
        // Notice is not copied.
        string[] order = [Email, Sms, Totp, Recovery];
        return new TwoFactorChallenge
        {
            Method = method,
            Destination = target.Destination,
            Alternatives = Alternatives
                .Where(a => a.Method != method)
                .Append(new TwoFactorAlternative(Method, Destination))
                .OrderBy(a => Array.IndexOf(order, a.Method))
                .ToList(),
        };
    }

    public bool IsPlausibleCode(string typed)
    {
        // Null counts as empty, and spaces and hyphens are removed. For example,
        // "abcd-efgh-ijkl-mnop" becomes 16 characters, which passes the recovery check. E-mail,
        // TOTP and unknown methods need exactly 6 digits.
        var trimmed = (typed ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
        return Method switch
        {
            Recovery => trimmed.Length == 16 && trimmed.All(char.IsAsciiLetterOrDigit),
            Sms => trimmed.Length is >= 4 and <= 10 && trimmed.All(char.IsAsciiDigit),
            _ => trimmed.Length == 6 && trimmed.All(char.IsAsciiDigit),
        };
    }
}
