using System.Security.Cryptography;
using Microsoft.Win32;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Makine kimliği (machine_id): düz makine kimliği DEĞİL. MachineGuid'den
/// HMAC-SHA256 ile (anahtar = sunucu fingerprint'i) türetildiğinden yalnız
/// aynı sunucu için karşılaştırılabilir. MachineGuid makine başına sabit
/// (per-kullanıcı DEĞİL).
/// </summary>
public static class MachineId
{
    public const int MaxLength = 64;

    /// <returns>türetilemezse ""; üretilebilen her değer kuralı sağlar.</returns>
    public static string For(string serverFingerprint)
    {
        // Without a readable MachineGuid the id is empty rather than a value that could collide.
        var guid = ReadMachineGuid();
        if (string.IsNullOrEmpty(guid)) return "";
        var material = guid.Trim().ToLowerInvariant() + Variant.Current.MachineSalt;
        // Özel veri kökü kullanılıyorsa kimlik ona göre ayrılır.
        if (Paths.CustomRoot is { } root)
            material += "|" + Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant();
        // The server fingerprint is the HMAC key, so the same machine yields unrelated ids for
        // different servers.
        var full = HMACSHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(serverFingerprint),
            System.Text.Encoding.UTF8.GetBytes(material));
        // Only the first 16 of 32 hash bytes are kept; base64url of 16 bytes is 22 characters,
        // inside MaxLength.
        return Invite.Base64Url(full.AsSpan(0, 16).ToArray());
    }

    /// <summary>
    /// Anything empty, over 64 characters, or outside letters, digits, '-' and '_' becomes "".
    /// </summary>
    public static string Sanitize(string value) =>
        value.Length is > 0 and <= MaxLength
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')
            ? value : "";

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view is forced so a 32-bit process reads the same MachineGuid as a 64-bit
            // one.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                  or UnauthorizedAccessException or IOException)
        {
            return null; // makine kimliği türetilemez
        }
    }
}
