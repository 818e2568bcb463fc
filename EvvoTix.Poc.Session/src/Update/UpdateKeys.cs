namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Sürüm imzalama anahtarlarının açık yarıları (SubjectPublicKeyInfo, DER). Her manifest ve paket
/// bunlardan biriyle doğrulanmak ZORUNDA; anahtar hiçbir zaman manifestten gelmez.
/// Bu PoC'nin tek anahtarı P-256'dır; özel yarısı yalnız testlerin sürüm anahtarı olarak
/// <c>tests/EvvoTix.Poc.Tests/Data/test-release-key.pem</c> içinde durur.
/// </summary>
public static class UpdateKeys
{
    public static IReadOnlyList<byte[]> Trusted { get; } =
    [
        Convert.FromBase64String(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQcsKHQ9C5A5BJUxXRN5szdgmYneF9E7ohq/VPgj+qSo8avLRnIiI82F5oQyR3gTnvzYDOI8GDSFIjfYtzIvq6A=="),
    ];
}
