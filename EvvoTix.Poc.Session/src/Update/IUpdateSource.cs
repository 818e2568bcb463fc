namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Provides a manifest and its installer over an operator-chosen channel.
/// The manifest is returned exactly as published so its signature verifies
/// byte-for-byte.
/// </summary>
public interface IUpdateSource
{
    /// <summary>
    /// Source-installer filename prefix, checked against the signed filename
    /// before download.
    /// </summary>
    string AllowedPrefix { get; }

    /// <summary>
    /// Raw manifest JSON and its detached signature, null when nothing is
    /// published.
    /// </summary>
    Task<(byte[] ManifestJson, byte[] Signature)?> GetManifestAsync(CancellationToken ct);

    /// <summary>
    /// Writes the installer bytes from <paramref name="offset"/> to the stream
    /// returned by <paramref name="sink"/> and reports progress in 0..1.
    /// </summary>
    Task<byte[]> DownloadAsync(UpdateManifest manifest, long offset, Func<long, Stream> sink, IProgress<double>? progress, CancellationToken ct);
}
