/*
 * Loads the installer's embedded JSON resource into a config of server addresses and a server
 * fingerprint; Embedded returns null when the resource is absent and otherwise defers to Parse.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.BeltaroInstaller;

/// Önceden-yapılmış yükleyicinin içine gömülü yapılandırma.
public sealed record InstallerConfig(string[] Addresses, string ServerFingerprint)
{
    /// Gömülü `installer.json`'u okur. Yoksa null döner.
    public static InstallerConfig? Embedded()
    {
        using var stream = typeof(InstallerConfig).Assembly.GetManifestResourceStream("installer.json");
        if (stream == null) return null;
        var doc = JsonSerializer.Deserialize<JsonElement>(stream);
        return Parse(doc);
    }

    public static InstallerConfig? Parse(JsonElement doc)
    {
        // A missing or non-array addresses property gives no addresses, and null entries become
        // empty strings.
        var addresses = doc.TryGetProperty("addresses", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.GetString() ?? "")
            : Array.Empty<string>();
        var addrs = ServerAddressList.Normalize(addresses);
        var fp = Json.Str(doc, "serverFingerprint").ToLowerInvariant();
        // Null unless at least one address survives normalization and the lowercased fingerprint
        // passes validation.
        if (addrs.Count == 0 || !GrantStore.ValidFingerprint(fp)) return null;
        return new InstallerConfig(addrs.ToArray(), fp);
    }
}
