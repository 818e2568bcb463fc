namespace EvvoTix.Poc.Session.Update;

/// Zorla güncelleme isteği.
public sealed record ForceRequest(
    string Device,             // (DEVICE-ID)
    string DeviceName,
    long Sequence,
    string ConfirmedName,
    bool Industrial,
    bool PlcSafeConfirmed,
    int SessionsShown,         // kullanıcıya gösterilen oturum sayısı
    string By);
