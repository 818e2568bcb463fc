namespace EvvoTix.Poc.Session;

/// <summary>Pano sıra numarasını izleyerek yalnız görülmemiş değişikliklerin gönderilmesini sağlar.</summary>
public sealed class ClipboardSendGate
{
    private uint _seen;
    private bool _started;

    public void Start(uint currentSequence)
    {
        // The sequence number current at start counts as already seen, so existing clipboard
        // content is not sent until it changes.
        _seen = currentSequence;
        _started = true;
    }

    public bool HasUnseen(uint currentSequence)
    {
        // Nothing is sent before Start or StartOnDemand is called. The comparison uses inequality,
        // so wraparound of the uint sequence still registers as a change.
        return _started && currentSequence != _seen;
    }

    /// <summary>Görülen numarayı sıfırlar; böylece mevcut pano içeriği de gönderilir.</summary>
    public void StartOnDemand()
    { _seen = 0; _started = true; }   // seans başındaki içerik de gitsin

    /// <summary>Görülmemiş bir değişiklik varsa onu görüldü sayar ve true döner.</summary>
    public bool ShouldSend(uint currentSequence)
    {
        if (!HasUnseen(currentSequence))
        {
            return false;
        }

        _seen = currentSequence;
        return true;
    }

    /// <summary>
    /// This records a sequence number without sending, for example after this side set the
    /// clipboard itself, so its own change is not echoed back.
    /// </summary>
    public void MarkSeen(uint currentSequence)
    {
        _seen = currentSequence;
    }
}
