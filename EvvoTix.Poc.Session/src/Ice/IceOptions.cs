using System.Net;

namespace EvvoTix.Poc.Session.Ice;

/// <summary>Doğrudan bağlantı denemesinin ayarları.</summary>
public sealed class IceOptions
{
    /// <summary>Veri kanalının açılması için beklenen en uzun süre; sonra aktarmaya düşülür.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>STUN/TURN sunucuları, ör. <see cref="ServerClient.ServerStun"/>.</summary>
    public IReadOnlyList<string> IceServers { get; init; } = [];

    /// <summary>"candidate:…" satırı (a= öneki olmadan) için: false ise aday karşı tarafa gitmez.</summary>
    public Func<string, bool>? CandidateFilter { get; init; }

    /// <summary>Verilirse her UDP host adayı bu genel adresle srflx olarak da bildirilir.</summary>
    public IPAddress? PublicAddress { get; init; }
}
