/*
 * Shared test helpers: a clock moved by hand, a temp folder removed on dispose, and signed update
 * packages built with a test release key loaded from the Data folder beside the test binaries.
 */
namespace EvvoTix.Poc.Tests;

/// <summary>A time provider the test moves by hand.</summary>
public sealed class ManualClock(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = start;
    /// <summary>
    /// Only GetUtcNow is overridden; the time changes only when Now is set or Advance is called.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
    public void Advance(TimeSpan by) => Now += by;
}

/// <summary>A fresh folder under the system temp folder, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("evvotix-").FullName;
    public string Sub(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// An IOException on delete is swallowed, so a file still held open leaves the folder behind
    /// instead of failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Signed update packages made with the test release key, whose public half is in UpdateKeys.</summary>
public static class TestRelease
{
    public static System.Security.Cryptography.ECDsa Key()
    {
        var k = System.Security.Cryptography.ECDsa.Create();
        // The private key is read from a PEM file in the test output folder.
        k.ImportFromPem(File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "test-release-key.pem")));
        return k;
    }

    public static byte[] Sign(byte[] data, System.Security.Cryptography.ECDsa? key = null)
    {
        // When no key is passed, a key is loaded and disposed after signing; a passed key stays
        // with the caller.
        using var k = key is null ? Key() : null;
        return (key ?? k!).SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// The sha256 field is the uppercase hex SHA-256 of setup and size its byte length, so a
    /// package check can compare the setup file against them.
    /// </summary>
    public static byte[] ManifestJson(string version, long sequence, byte[] setup, string name = "BELTARO-Setup.exe",
        string product = EvvoTix.Poc.Session.Update.UpdateManifest.ProductName) =>
        System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            product, channel = "stable", version, sequence, platform = "win-x64", published = "2026-01-01T00:00:00Z",
            setup = new
            {
                name, url = "beltaro-server:" + name, size = setup.Length,
                sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(setup)), sigUrl = "beltaro-server:setup.sig",
            },
        }));

    /// <summary>Lays out a package folder: manifest.json, manifest.sig, the setup file and setup.sig.</summary>
    public static string Folder(string dir, string version, long sequence, byte[] setup, string name = "BELTARO-Setup.exe")
    {
        Directory.CreateDirectory(dir);
        var m = ManifestJson(version, sequence, setup, name);
        File.WriteAllBytes(System.IO.Path.Combine(dir, "manifest.json"), m);
        // Signatures are stored as Base64 text, the manifest's over its exact serialized bytes.
        File.WriteAllText(System.IO.Path.Combine(dir, "manifest.sig"), Convert.ToBase64String(Sign(m)));
        File.WriteAllBytes(System.IO.Path.Combine(dir, name), setup);
        File.WriteAllText(System.IO.Path.Combine(dir, "setup.sig"), Convert.ToBase64String(Sign(setup)));
        return dir;
    }
}
