namespace EvvoTix.Poc.Session;

/// <summary>
/// The rule for whether a freshly observed certificate fingerprint is trusted before
/// any password is sent.
///
/// A password is a bearer token: whoever receives it is the host, so it must not be
/// sent to whatever certificate happens to answer.
///
/// Kept apart from the socket so it can be exercised directly.
/// </summary>
public static class ServerAttestation
{
    /// <summary>
    /// True only when this is a host-route connection, no certificate has been verified
    /// yet, nothing is pinned, and the proven fingerprint is non-empty and equal to the
    /// fingerprint the server reported.
    /// </summary>
    public static bool Accepts(
        bool beltaro,
        bool alreadyVerified,
        string? pinned,
        string provenFingerprint,
        string serverReportedFingerprint)
    {
        // Every condition must hold; a pinned value or an earlier verification always refuses, so
        // this path can accept a certificate only once and only when nothing is pinned.
        return beltaro
            && !alreadyVerified
            && pinned is null
            && provenFingerprint.Length > 0
            && serverReportedFingerprint.Length > 0
            && Tls.FixedEquals(provenFingerprint, serverReportedFingerprint);
    }
}
