/*
 * Keeps the peers accepted for a role as a JSON list in trusted-peers.json. The constructor loads
 * that list once into a dictionary keyed by fingerprint. After that, lookups read only memory, and
 * Trust adds or replaces an entry and rewrites the whole file.
 */
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Peers this build has accepted before, stored per role.
/// </summary>
public sealed class TrustStore
{
    public sealed record TrustedPeer(string Fingerprint, string Name, DateTimeOffset VerifiedAt);

    readonly string _path;
    readonly Dictionary<string, TrustedPeer> _peers;  // keyed by fingerprint

    public TrustStore(string role, string? dir = null)
    {
        // When dir is given, it replaces the role directory.
        _path = Path.Combine(dir ?? Paths.RoleDir(role), "trusted-peers.json");
        // A missing file, or a file that deserializes to null, gives an empty store.
        _peers = File.Exists(_path)
            ? (JsonSerializer.Deserialize<List<TrustedPeer>>(File.ReadAllText(_path), Json.Options) ?? [])
                .ToDictionary(p => p.Fingerprint)
            : [];
    }

    /// <summary>Exact fingerprint membership.</summary>
    public bool IsTrusted(string fingerprint) => _peers.ContainsKey(fingerprint);

    /// <summary>
    /// Returns null for a fingerprint that was never trusted.
    /// </summary>
    public TrustedPeer? Find(string fingerprint) => _peers.GetValueOrDefault(fingerprint);

    /// <summary>
    /// A known name presenting a fingerprint we never pinned.
    /// </summary>
    public TrustedPeer? FindByNameWithOtherKey(string name, string fingerprint)
        => _peers.Values.FirstOrDefault(p => p.Name == name && p.Fingerprint != fingerprint);

    public void Trust(string fingerprint, string name)
    {
        // Trusting a known fingerprint again replaces its name and timestamp.
        _peers[fingerprint] = new TrustedPeer(fingerprint, name, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The whole set is serialized on every call, so the file matches memory after each Trust.
        File.WriteAllText(_path, JsonSerializer.Serialize(_peers.Values.ToList(), Json.Options));
    }
}
