/*
 * Exercises the update client against an in-memory update source. A check returns a verdict and a
 * manifest. A download writes the package through a sink opened at a byte offset, and the client
 * then checks the package's hash and signature before keeping it. The source can fail a download
 * part way, so a second call shows the transfer resuming from the bytes already written. Other
 * cases build clients over manifests signed by another key, lower versions, older sequences,
 * tampered bytes or a changed setup URL, and expect each to be refused.
 */
using System.Text;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Tests;

public class UpdateClientTests
{
    /// <summary>An update source held in memory; it can cut a download after some bytes.</summary>
    sealed class MemorySource(byte[]? manifest, byte[] manifestSig, byte[] package, byte[] packageSig) : IUpdateSource
    {
        /// <summary>
        /// When zero or more, the next download writes bytes only up to this index and then throws.
        /// The value resets to -1 before throwing, so the following call completes.
        /// </summary>
        public int CutAfter = -1;
        /// <summary>
        /// Records the offset of the latest download call, so a test can see where a resumed
        /// transfer started.
        /// </summary>
        public long LastOffset = -1;
        public string AllowedPrefix => "beltaro-server:";

        public Task<(byte[] ManifestJson, byte[] Signature)?> GetManifestAsync(CancellationToken ct) =>
            Task.FromResult<(byte[], byte[])?>(manifest is null ? null : (manifest, manifestSig));

        public Task<byte[]> DownloadAsync(UpdateManifest m, long offset, Func<long, Stream> sink, IProgress<double>? progress, CancellationToken ct)
        {
            LastOffset = offset;
            var s = sink(offset);
            var end = CutAfter >= 0 ? CutAfter : package.Length;
            // Writes from the requested offset to the end. For example, offset 10 with the 40-byte
            // Setup writes bytes 10 to 39, and offset 0 with CutAfter 10 writes only the first 10.
            s.Write(package, (int)offset, end - (int)offset);
            if (CutAfter >= 0) { CutAfter = -1; throw new IOException("indirme yarıda kesildi"); }
            progress?.Report(1);
            return Task.FromResult(packageSig);
        }
    }

    static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ the host setup program, version 1.2.0");

    /// <summary>
    /// Signs the manifest with the test release key, and the manifest always describes Setup. The
    /// served and packageSig arguments let a case hand out other bytes or a foreign signature while
    /// the manifest still names the original hash.
    /// </summary>
    static MemorySource Source(string version = "1.2.0", long sequence = 3, byte[]? served = null, byte[]? packageSig = null)
    {
        var m = TestRelease.ManifestJson(version, sequence, Setup);
        return new MemorySource(m, TestRelease.Sign(m), served ?? Setup, packageSig ?? TestRelease.Sign(Setup));
    }

    [Fact]
    public async Task Checks_then_downloads_resuming_a_cut_transfer()
    {
        using var dir = new TempDir();
        var source = Source();
        var client = new UpdateClient(source, UpdateKeys.Trusted, "1.1.0", dir.Path, null);
        var (verdict, manifest) = await client.CheckAsync(default);
        Assert.Equal(UpdateVerdict.Newer, verdict);

        // The first download stops after 10 bytes and throws. The second call is expected to ask
        // the source for offset 10, so the partial file must survive the failure.
        source.CutAfter = 10;
        await Assert.ThrowsAsync<IOException>(() => client.DownloadAsync(manifest!, null, default));
        var folder = await client.DownloadAsync(manifest!, null, default);
        Assert.Equal(10, source.LastOffset);
        Assert.Equal(Setup, File.ReadAllBytes(Path.Combine(folder, "setup.exe")));
        Assert.True(UpdateVerifier.VerifyPackage(Path.Combine(folder, "setup.exe"), manifest!,
            UpdateFiles.ReadSig(Path.Combine(folder, "setup.sig")), UpdateKeys.Trusted, out _));
    }

    [Fact]
    public async Task Refuses_bad_signatures_downgrades_replays_and_wrong_bytes()
    {
        using var dir = new TempDir();
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var m = TestRelease.ManifestJson("1.2.0", 3, Setup);
        Assert.Equal(UpdateVerdict.BadSignature, (await new UpdateClient(new MemorySource(m, TestRelease.Sign(m, other), Setup, []),
            UpdateKeys.Trusted, "1.1.0", dir.Path, null).CheckAsync(default)).Verdict);
        Assert.Equal(UpdateVerdict.Downgrade, (await new UpdateClient(Source(), UpdateKeys.Trusted, "1.3.0", dir.Path, null).CheckAsync(default)).Verdict);
        // A source with no manifest reads as up to date, not as an error.
        Assert.Equal(UpdateVerdict.UpToDate, (await new UpdateClient(new MemorySource(null, [], [], []), UpdateKeys.Trusted, "1.1.0", dir.Path, null).CheckAsync(default)).Verdict);

        // A newer sequence seen once makes an older manifest a replay.
        await new UpdateClient(Source("1.2.1", 9), UpdateKeys.Trusted, "1.1.0", dir.Path, null).CheckAsync(default);
        // This uses the same dir as the check above, so the sequence 9 remembered there makes this
        // sequence 3 manifest a replay, although 1.2.0 is still newer than 1.1.0.
        Assert.Equal(UpdateVerdict.Replay, (await new UpdateClient(Source(), UpdateKeys.Trusted, "1.1.0", dir.Path, null).CheckAsync(default)).Verdict);

        using var dir2 = new TempDir();
        var tampered = Encoding.ASCII.GetBytes("MZ the host setup program, version 6.6.6");
        var wrongBytes = new UpdateClient(Source(served: tampered), UpdateKeys.Trusted, "1.1.0", dir2.Path, null);
        var manifest = (await wrongBytes.CheckAsync(default)).Manifest!;
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => wrongBytes.DownloadAsync(manifest, null, default));
        Assert.Contains("SHA-256", e.Message);
        // After a hash mismatch, no partial file may remain in the folder named after the
        // manifest's sequence.
        Assert.False(File.Exists(Path.Combine(dir2.Path, "3", "setup.exe.part")));
        var badSig = new UpdateClient(Source(packageSig: TestRelease.Sign(Setup, other)), UpdateKeys.Trusted, "1.1.0", dir2.Path, null);
        e = await Assert.ThrowsAsync<InvalidDataException>(() => badSig.DownloadAsync(manifest, null, default));
        Assert.Contains("imza", e.Message);
        Assert.False(File.Exists(Path.Combine(dir2.Path, "3", "setup.exe")));
        // The same manifest with only the setup URL changed must also be refused.
        var elsewhere = manifest with { SetupUrl = "https://example.invalid/setup.exe" };
        await Assert.ThrowsAsync<InvalidDataException>(() => badSig.DownloadAsync(elsewhere, null, default));
    }
}
