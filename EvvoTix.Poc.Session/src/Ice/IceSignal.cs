using System.Text.Json;

namespace EvvoTix.Poc.Session.Ice;

/// <summary>
/// Sunucunun iki uç arasında olduğu gibi ilettiği tek kurulum mesajı. Kind: "sdp" (Type "offer" /
/// "answer" ve Sdp), "cand" (Cand ve Mid), "ice-failed" ya da "relay" (viewer aktarmaya geçti).
/// </summary>
public sealed record IceSignal(string Kind, string? Type, string? Sdp, string? Cand, string? Mid)
{
    /// <summary>Kablo biçimi: <c>signal</c> mesajının <c>data</c> nesnesi.</summary>
    public object ToWire() => new { kind = Kind, type = Type, sdp = Sdp, cand = Cand, mid = Mid };

    /// <summary><c>data</c> nesnesinden; nesne değilse ya da türü yoksa null.</summary>
    public static IceSignal? FromWire(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object) return null;
        static string? S(JsonElement e, string n) =>
            e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return S(data, "kind") is { Length: > 0 } kind
            ? new IceSignal(kind, S(data, "type"), S(data, "sdp"), S(data, "cand"), S(data, "mid"))
            : null;
    }
}
