namespace EvvoTix.Poc.Session.Update;

/// <summary>Operator-facing signed update policy.</summary>
public enum OfferMode
{
    /// <summary>Automatic offers disabled; only an explicit check can offer.</summary>
    None,

    /// <summary>Prompt when automatic checks run.</summary>
    Offer,

    /// <summary>Offer mandatory regardless of mode.</summary>
    Force,
}

/// <summary>UI disposition for a verified offer.</summary>
public enum UpdateNoticeAction
{
    /// <summary>
    /// No notice for the verified offer: neither the modal prompt nor the idle-deferred prompt is
    /// shown.
    /// </summary>
    None,

    /// <summary>Show the modal prompt.</summary>
    Prompt,

    /// <summary>Hold the prompt until idle.</summary>
    WaitForIdle,
}
