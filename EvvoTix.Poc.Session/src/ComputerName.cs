using System.Buffers.Binary;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>Cihazın adı, gösterime uygun hâle getirilmiş olarak.</summary>
public static class ComputerName
{
    /// <summary>NetBIOS adı 15 karakterdir; daha uzun adlar için 40'a kadar izin verilir.</summary>
    public const int MaxLength = 40;

    /// <summary>Bu cihazın temizlenmiş adı.</summary>
    public static string Local => Sanitize(Environment.MachineName);

    /// <summary>
    /// Baştaki ve sondaki boşlukları kırpar. Boş, çok uzun ya da harf, rakam, boşluk,
    /// '-', '.', '_' dışında karakter içeren adlar için boş dize döner.
    /// </summary>
    public static string Sanitize(string? value)
    {
        // The length limit is applied after trimming, so surrounding spaces do not count toward
        // the 40 characters.
        string trimmed = (value ?? "").Trim();
        if (trimmed.Length > MaxLength || trimmed.Length == 0) return "";
        // char.IsLetterOrDigit accepts non-ASCII letters, so localized names pass; any other
        // symbol rejects the whole name rather than stripping it.
        if (!trimmed.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')) return "";
        return trimmed;
    }
}
