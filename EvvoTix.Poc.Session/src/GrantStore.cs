namespace EvvoTix.Poc.Session;

/// <summary>İzin kayıtları (<see cref="AccessGrant"/>) için ortak kurallar.</summary>
public static class GrantStore
{
    /// <summary>
    /// A fingerprint is the lowercase hex SHA-256 of a public key (<see cref="DeviceIdentity.FingerprintOf"/>):
    /// exactly 64 lowercase hex characters. Uppercase is rejected rather than normalised.
    /// </summary>
    public static bool ValidFingerprint(string fingerprint) =>
        fingerprint.Length == 64 && fingerprint.All(char.IsAsciiHexDigitLower);
}
