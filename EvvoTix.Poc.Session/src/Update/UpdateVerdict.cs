/*
 * Names each result an update check can report, from a newer release to nothing published.
 */
namespace EvvoTix.Poc.Session.Update;

/// <summary>Verification outcome.</summary>
public enum UpdateVerdict
{
    Newer,
    UpToDate,
    BadSignature,
    WrongProduct,
    WrongPlatform,
    WrongChannel,
    Downgrade,
    Replay,
    Malformed,
    NotPublished,
}
