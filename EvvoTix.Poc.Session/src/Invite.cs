using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Client invite. The server generates it; the participant pastes it. The
/// invite carries the server fingerprint, so there is no TOFU step — the client
/// connects if the pinned value matches. The token is 128 bits.
///
/// Text form: RDINV1.{base64url(json)}.
/// </summary>
public sealed record Invite(string Address, string ServerFingerprint, string Token,
    string Name, string Role, long ExpiresUnix)
{
    public const string Prefix = "RDINV1.";
    /// <summary>
    /// The primary address is always passed first, ahead of the alternates.
    /// </summary>
    public IReadOnlyList<string> Addresses => ServerAddressList.Normalize([Address, .. Alternates ?? []]);

    public string Encode()
    {
        // Emit the invite without the alternates field when there are no alternates,
        // so old and new clients stay interoperable in the common case.
        object payload = Alternates is { Length: > 0 }
            ? new { a = Address, x = Alternates, f = ServerFingerprint, t = Token, n = Name, r = Role, e = ExpiresUnix }
            : new { a = Address, f = ServerFingerprint, t = Token, n = Name, r = Role, e = ExpiresUnix };
        return Prefix + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
    }

    /// <summary>The optional multi-path tail.</summary>
    public string[]? Alternates { get; init; }

    public static Invite Decode(string text)
    {
        // Surrounding whitespace from pasting is tolerated.
        text = text.Trim();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            throw new FormatException("Davet 'RDINV1.' ile başlamalı.");
        using var doc = JsonDocument.Parse(FromBase64Url(text[Prefix.Length..]));
        var r = doc.RootElement;
        // A missing "e" yields 0, so the invite reads as expired.
        var inv = new Invite(Json.Str(r, "a"), Json.Str(r, "f"), Json.Str(r, "t"), Json.Str(r, "n"),
            Json.Str(r, "r"), r.TryGetProperty("e", out var e) ? e.GetInt64() : 0);
        if (r.TryGetProperty("x", out var x) && x.ValueKind == JsonValueKind.Array)
        {
            // Non-string entries and copies of the primary address are dropped. If none remain,
            // Alternates stays null.
            var alts = ServerAddressList.Normalize([.. x.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!)])
                .Where(a => a != inv.Address).ToArray();
            if (alts.Length > 0) inv = inv with { Alternates = alts };
        }
        // NewToken's 16 bytes encode to 24 base64 characters. Dropping "==" leaves 22, which is
        // the minimum accepted here.
        if (inv.Address.Length == 0 || inv.ServerFingerprint.Length != 64 || inv.Token.Length < 22 ||
            inv.Role is not ("host" or "viewer"))
            throw new FormatException("Davet eksik veya bozuk.");
        return inv;
    }

    /// <summary>
    /// The invite is still valid during the expiry second itself.
    /// </summary>
    public bool Expired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ExpiresUnix;

    public static string NewToken() => Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
    public static string HashToken(string token) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(token)));

    public static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // The stripped padding is restored. A length of 22 gives 22 % 4 = 2, so two "=" are added;
        // a length of 24 gets none.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
