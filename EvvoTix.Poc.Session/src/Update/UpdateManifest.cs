/*
 * Turns a manifest's JSON bytes into an immutable record of product, channel, version, sequence,
 * platform, publish time and setup package details. Parse reads the top-level fields and a nested
 * setup object, and any missing or mistyped field throws. UpdateVerifier.Check turns those
 * exceptions into a Malformed verdict.
 */
using System.Globalization;
using System.Text.Json;

namespace EvvoTix.Poc.Session.Update;

/// Güncelleme manifesti + paket doğrulama. İmza/SHA uyuşmazlığı =
/// kurulum YOK; aynı/eski sürüm veya REPLAY = kurulum YOK.
public sealed record UpdateManifest(
    string Product, string Channel, string Version, long Sequence,
    string Platform, DateTimeOffset Published,
    string SetupName, string SetupUrl, long SetupSize, string SetupSha256, string SetupSigUrl)
{
    public const string ProductName = "BELTARO Host";
    public const string PlatformName = "win-x64";

    public static UpdateManifest Parse(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var r = doc.RootElement;
        var setup = r.GetProperty("setup");
        static string S(JsonElement e, string n)
            => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : throw new InvalidDataException("manifest alanı yok: " + n);
        static string T(JsonElement e, string n)
            => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : throw new InvalidDataException("setup alanı yok: " + n);
        // The SHA-256 hex is uppercased to match the uppercase output of Convert.ToHexString in
        // VerifyPackage. A missing setup, sequence or size throws KeyNotFoundException, and an
        // unparsable published date throws FormatException.
        return new UpdateManifest(
            S(r, "product"), S(r, "channel"), S(r, "version"),
            r.GetProperty("sequence").GetInt64(), S(r, "platform"),
            DateTimeOffset.Parse(S(r, "published"), CultureInfo.InvariantCulture),
            T(setup, "name"), T(setup, "url"),
            setup.GetProperty("size").GetInt64(), T(setup, "sha256").ToUpperInvariant(),
            T(setup, "sigUrl"));
    }
}
