namespace EvvoTix.Poc.Session.Update;

/// Sunucunun bir cihaza yönelik güncelleme önerisi.
public sealed record OfferEntry(
    string Device,             // (DEVICE-ID)
    OfferMode Mode,
    bool Critical,
    DateTimeOffset At,
    string By,                 // eylemi başlatan yönetici
    string Id);                // öneri kimliği
