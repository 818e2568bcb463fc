// STAND-IN (stubs/setup): the Windows Setup program of BELTARO Host, which the installer downloads,
// verifies and starts. It installs nothing: it records that it ran by writing the setup log the
// real Setup leaves, as the Server reads it (setup-install-<time>.log in the BELTARO log folder, with
// "Sürüm:" its own version, the one it is built and published as, and a last "Sonuç:" line of
// "kuruldu" or "geri alındı"), and exits with the code in BELTARO_SETUP_EXIT (0 when unset), so
// that a failed Setup can be tried too.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static int Main()
    {
        int code = int.TryParse(Environment.GetEnvironmentVariable("BELTARO_SETUP_EXIT"), out var c) ? c : 0;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELTARO", "Logs");
        Directory.CreateDirectory(dir);
        var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        File.WriteAllText(Path.Combine(dir, "setup-install-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".log"),
            "BELTARO Host Setup\r\n"
            + "Sürüm: " + version + "\r\n"
            + "Klasör: " + AppDomain.CurrentDomain.BaseDirectory + "\r\n"
            + "Çıkış kodu: " + code + "\r\n"
            + "Sonuç: " + (code == 0 ? "kuruldu" : "geri alındı") + "\r\n");
        return code;
    }
}
