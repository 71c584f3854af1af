/*
 * Checks and canonicalizes chat identifiers of the form user@domain, makes hex SHA-256
 * fingerprints of strings, and extracts numeric direct-contact IDs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RelayDesk.Services;

internal static partial class ChatIdentity
{
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 180 || !Identifier().IsMatch(value)) return null;
        var separator = value.IndexOf('@');
        var domain = value[(separator + 1)..].ToLowerInvariant();
        return value[..separator] + "@" + (domain == "s.whatsapp.net" ? "c.us" : domain);
    }

    public static string Fingerprint(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static string? DirectContact(string? value)
    {
        var chat = Normalize(value);
        if (chat is null) return null;
        var separator = chat.IndexOf('@');
        var domain = chat[(separator + 1)..];
        if (domain is not ("c.us" or "lid" or "telegram")) return null;
        // Text after the first colon is dropped, so '123:4@lid' gives '123@lid'. The rest must be
        // one or more ASCII digits.
        var user = chat[..separator].Split(':', 2)[0];
        if (!user.All(char.IsAsciiDigit) || user.Length == 0) return null;
        return user + "@" + domain;
    }

    [GeneratedRegex(@"\A[A-Za-z0-9:+.-]{1,145}@[A-Za-z.]{2,32}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Identifier();
}
