using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Where the server is and who it is, stored per role.
/// <para>
/// <paramref name="ServerAddress"/> is a <c>host:port</c> spec (see <see cref="Tls.SplitAddress"/>);
/// there is no separate port field.
/// </para>
/// </summary>
public sealed record ClientConfig(
    string ServerAddress, string ServerFingerprint,
    string DeviceId, string Name, string Role,
    string[]? AlternateAddresses = null)
{
    /// <summary>Path of the config file for a role.</summary>
    public static string PathFor(string role) => Path.Combine(Paths.RoleDir(role), "config.json");

    /// <summary>
    /// Candidates in priority order: the configured address first, then the alternates.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Addresses => new[] { ServerAddress }.Concat(AlternateAddresses ?? [])
        .Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Returns null when the role has no config file yet; a file that exists but holds invalid JSON
    /// is not caught here.
    /// </summary>
    public static ClientConfig? Load(string role)
    {
        var p = PathFor(role);
        if (!File.Exists(p)) return null;
        return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(p), Json.Options);
    }

    public void Save()
    {
        // The role directory may not exist on first save, so it is created before writing.
        Directory.CreateDirectory(Paths.RoleDir(Role));
        File.WriteAllText(PathFor(Role), JsonSerializer.Serialize(this, Json.Options));
    }

    /// <summary>
    /// Merges the advertised addresses into the stored alternates, leaving out the primary.
    /// Returns this instance when the alternates are unchanged.
    /// </summary>
    public ClientConfig WithAdvertised(IEnumerable<string> advertised)
    {
        // Existing alternates come before the advertised ones, so with the cap of Max the stored
        // entries win over new ones.
        var kept = ServerAddressList.Normalize(
                (AlternateAddresses ?? []).Concat(advertised))
            .Where(a => !string.Equals(a, ServerAddress, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Comparing case-insensitively keeps a casing-only change from producing a new record and
        // a needless save.
        return kept.SequenceEqual(AlternateAddresses ?? [], StringComparer.OrdinalIgnoreCase)
            ? this
            : this with { AlternateAddresses = kept };
    }
}

/// <summary>Validation for server address lists.</summary>
public static class ServerAddressList
{
    public const int Max = 4;

    /// <summary>
    /// Keeps entries that could be a server address, in first-listed order, capped at
    /// <see cref="Max"/>.
    /// </summary>
    public static List<string> Normalize(IEnumerable<string> addresses)
    {
        var kept = new List<string>();
        foreach (var raw in addresses)
        {
            var a = raw.Trim();
            // Empty entries and anything over 260 characters are dropped before parsing.
            if (a.Length is 0 or > 260) continue;
            // Control characters and spaces: nothing legitimate in a host:port spec.
            if (a.Any(char.IsControl) || a.Contains(' ')) continue;
            // An entry Tls.SplitAddress rejects with FormatException is skipped rather than
            // failing the whole list.
            try { Tls.SplitAddress(a); } catch (FormatException) { continue; }
            if (!kept.Contains(a, StringComparer.OrdinalIgnoreCase)) kept.Add(a);
            // Stops at Max distinct entries; with five valid inputs, the fifth is never examined.
            if (kept.Count == Max) break;
        }
        return kept;
    }
}
