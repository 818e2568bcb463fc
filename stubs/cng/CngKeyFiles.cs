// STAND-IN (stubs/cng): where the CNG stand-ins keep a named key. Shared by the library's Linux
// build (Cng.cs) and the installer's Mono build (stubs/mono/Ecdsa.cs), so both use the same files.
namespace EvvoTix.Poc.Session;

internal static class CngKeyFiles
{
    /// <summary>An owner-only PKCS#8 PEM file under the local application data folder.</summary>
    internal static string Of(string keyName, bool machine) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "evvotix-cng", machine ? "machine" : "user", keyName + ".pem");
}
