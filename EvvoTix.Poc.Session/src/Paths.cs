/*
 * Resolves data folders: a non-empty environment variable named by the current variant overrides
 * the root, otherwise a per-user local application data folder is used, with role and log
 * subfolders beneath it.
 */
namespace EvvoTix.Poc.Session;

public static class Paths
{
    /// <summary>Özel data-klasörü ortam değişkeni.</summary>
    public static string DataEnvVar => Variant.Current.DataEnvVar;

    /// <summary>Özel data-kökü; boş değer = kök yok.</summary>
    public static string? CustomRoot =>
        Environment.GetEnvironmentVariable(DataEnvVar) is { Length: > 0 } v ? v : null;

    public static string Root => CustomRoot ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Variant.Current.DataFolder);

    public static string RoleDir(string role) => Path.Combine(Root, role);

    /// <summary>Hata/uyarı günlüğü klasörü.</summary>
    public static string LogDir => Path.Combine(Root, "logs");
}

public sealed class FrameIds
{
    private long _n;
    /// <summary>
    /// Interlocked.Increment gives unique ids across threads, starting at 1.
    /// </summary>
    public ulong Next() => (ulong)Interlocked.Increment(ref _n);
}
