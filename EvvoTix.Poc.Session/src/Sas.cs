using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace EvvoTix.Poc.Session;

/// <summary>
/// The eight-digit verification value the user reads out.
///
/// It binds the controller's OBSERVED fingerprint to this host's OBSERVED one, so an
/// attacker who relays traffic cannot make both ends display the same number.
///
/// Method: both fingerprints are lowercase hex, so ordinal comparison is total and
/// gives one canonical order without folding. SHA-256 over a domain-separation tag
/// plus the two fingerprints in that order; the top 64 bits reduced mod 10^8 and
/// printed as eight digits. The pair is keyed by canonical order rather than role,
/// so both ends compute the same value. The digits are grouped 4+4 so they can be
/// read aloud in halves.
/// </summary>
public static class Sas
{
    public static string Compute(string fingerprintA, string fingerprintB)
    {
        // Ordinal order makes the result independent of which side passes which fingerprint, so
        // Compute(a, b) equals Compute(b, a).
        string first = string.CompareOrdinal(fingerprintA, fingerprintB) <= 0 ? fingerprintA : fingerprintB;
        // When both fingerprints are equal, first is fingerprintA and second falls back to
        // fingerprintB, which holds the same text.
        string second = ReferenceEquals(first, fingerprintA) ? fingerprintB : fingerprintA;
        byte[] digest = SHA256.HashData(Encoding.ASCII.GetBytes("EvvoTix-SAS-v1|" + first + "|" + second));
        // The top 64 bits of the digest reduced mod 10^8, zero-padded to eight digits.
        ulong n = BinaryPrimitives.ReadUInt64BigEndian(digest) % 100_000_000;
        string digits = n.ToString("D8", CultureInfo.InvariantCulture);
        // Splitting into 4+4 gives, for example, "0123 4567".
        return digits[..4] + " " + digits[4..];
    }
}
