namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>
/// Yeniden bağlanma beklemesi: her kısa bağlantıdan sonra ikiye katlanarak
/// <c>min</c>'den <c>max</c>'a büyür; en az <c>resetAfter</c> süren bir bağlantıdan
/// sonra yeniden <c>min</c>'den başlar.
/// </summary>
public sealed class ReconnectBackoff(TimeSpan min, TimeSpan max, TimeSpan resetAfter)
{
    private TimeSpan _next = min;

    /// <summary>Biten bağlantının süresine göre bir sonraki bekleme.</summary>
    public TimeSpan Next(TimeSpan connectedFor)
    {
        if (connectedFor >= resetAfter) _next = min;
        var pause = _next;
        _next = TimeSpan.FromTicks(Math.Min(_next.Ticks * 2, max.Ticks));
        return pause;
    }
}
