/*
 * Fixed lowercase status words the agent sends back to the server in reply to an update offer.
 */
namespace EvvoTix.Poc.Session.Update;

/// Ajanın sunucuya verdiği öneri cevapları.
public static class OfferAck
{
    public const string Accepted = "accepted";      // kullanıcı ONAYLADI
    public const string Declined = "declined";      // kullanıcı ret/Sonra
    public const string Deferred = "deferred";
    public const string Installing = "installing";
    public const string Failed = "failed";
    public const string Refused = "refused";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// Holds all seven replies in declaration order, for checking a received value against the set.
    /// </summary>
    public static readonly string[] All =
        [Accepted, Declined, Deferred, Installing, Failed, Refused, Cancelled];
}
