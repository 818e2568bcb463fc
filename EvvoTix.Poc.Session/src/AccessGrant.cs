/*
 * Immutable record of one device's grant, with an expiry check.
 */
namespace EvvoTix.Poc.Session;

public sealed record AccessGrant(
    string Fingerprint,
    string Name,
    GrantPermission Permission,
    DateTimeOffset Created,
    DateTimeOffset? Expires = null,
    DateTimeOffset? LastUsed = null,
    bool LockScreen = false,
    bool Uac = false)
{
    /// <summary>
    /// Null Expires never expires; expiry counts from the Expires instant itself.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => Expires is { } e && now >= e;
}
