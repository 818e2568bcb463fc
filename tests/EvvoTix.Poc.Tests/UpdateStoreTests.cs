/*
 * Tests the server-side update files kept in one data folder. These are the published package
 * under current, offers, maintenance windows, the first-install list, the public switch with its
 * per-address limits, the per-device history and the installer package. Broken or missing files
 * are expected to read as nothing instead of throwing. ChangeStamp changes whenever these files
 * change, so callers can tell when to reread them.
 */
using System.Text;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Tests;

public class UpdateStoreTests
{
    static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ host setup 1.2.0");

    [Fact]
    public void Store_reads_the_published_package_offers_maintenance_and_first_install()
    {
        using var dir = new TempDir();
        var clock = new ManualClock(DateTimeOffset.Parse("2026-03-01T10:00:00Z"));
        var store = new HostUpdateStore(dir.Path, clock);
        Assert.Null(store.Current());
        // This stamp is taken before any file exists, to compare against after publishing.
        var stamp = store.ChangeStamp();

        TestRelease.Folder(dir.Sub("current"), "1.2.0", 4, Setup);
        var pub = store.Current()!;
        Assert.Equal("1.2.0", pub.Manifest.Version);
        Assert.Equal(Setup, File.ReadAllBytes(pub.SetupPath));
        Assert.True(UpdateVerifier.VerifySignature(pub.ManifestBytes, pub.ManifestSig, UpdateKeys.Trusted));
        // Publishing under current changes the stamp, and the new value is kept to compare after
        // the next writes.
        Assert.NotEqual(stamp, stamp = store.ChangeStamp());

        File.WriteAllText(dir.Sub("offers.json"), """
            [{"device":"aa01","mode":"force","critical":true,"at":"2026-03-01T09:00:00Z","by":"op","id":"o1"},
             {"device":"bb02","mode":"none","critical":false,"at":"2026-03-01T09:00:00Z","by":"op","id":"o2"}]
            """);
        File.WriteAllText(dir.Sub("maintenance.json"), """{"aa01":"2026-03-01T11:00:00Z"}""");
        File.WriteAllText(dir.Sub("first-install.json"), """["cc03"]""");
        Assert.NotEqual(stamp, store.ChangeStamp());

        Assert.Equal(OfferMode.Force, store.OfferFor("aa01")!.Mode);
        // An offer with mode none counts as no offer for its device, yet Offers still lists it.
        Assert.Null(store.OfferFor("bb02"));
        Assert.Equal(2, store.Offers().Count);
        // Maintenance for the device runs until the stored time, one hour after the clock. Once
        // the clock reaches that time, MaintenanceOf reads as null.
        Assert.True(store.MaintenanceOn("aa01"));
        Assert.False(store.MaintenanceOn("bb02"));
        clock.Advance(TimeSpan.FromHours(1));
        Assert.Null(store.MaintenanceOf("aa01"));

        Assert.True(store.FirstInstallAllowed("cc03"));
        // EndFirstInstall removes the device, so a first install is no longer allowed for it.
        store.EndFirstInstall("cc03");
        Assert.False(store.FirstInstallAllowed("cc03"));

        // Unoffer removes the device's offer and writes an audit line with the given reason.
        store.Unoffer("aa01", "server (Host reddetti)", "PC-01");
        Assert.Null(store.OfferFor("aa01"));
        var audit = File.ReadAllText(store.Security.FilePath);
        Assert.Contains("update.unoffered", audit);
        Assert.Contains("server (Host reddetti)", audit);
    }

    [Fact]
    public void Broken_store_files_read_as_nothing()
    {
        using var dir = new TempDir();
        var store = new HostUpdateStore(dir.Path);
        TestRelease.Folder(dir.Sub("current"), "1.2.0", 4, Setup);
        // A setup.sig that is not base64 makes Current return null and an unparsable offers file
        // reads as empty, with neither throwing. A missing setup file also makes Current return
        // null.
        File.WriteAllText(dir.Sub("current/setup.sig"), "not base64!");
        File.WriteAllText(dir.Sub("offers.json"), "[oops");
        Assert.Null(store.Current());
        Assert.Empty(store.Offers());
        File.Delete(dir.Sub("current/BELTARO-Setup.exe"));
        Assert.Null(store.Current());
    }

    [Fact]
    public void Public_updates_are_off_without_the_switch_and_limited_per_address()
    {
        using var dir = new TempDir();
        var clock = new ManualClock(DateTimeOffset.Parse("2026-03-01T10:00:00Z"));
        var pub = new PublicUpdates(dir.Path, clock);
        Assert.False(pub.Enabled);
        File.WriteAllText(dir.Sub("public.json"), """{"enabled":true}""");
        Assert.True(pub.Enabled);

        // Downloads are limited per address per hour. Non-download requests and other addresses
        // are counted separately, and the limit clears an hour later.
        for (int i = 0; i < PublicUpdates.DownloadsPerHour; i++) Assert.True(pub.TryAcquire("198.51.100.1", download: true));
        Assert.False(pub.TryAcquire("198.51.100.1", download: true));
        Assert.True(pub.TryAcquire("198.51.100.1", download: false));
        Assert.True(pub.TryAcquire("198.51.100.2", download: true));
        clock.Advance(TimeSpan.FromHours(1));
        Assert.True(pub.TryAcquire("198.51.100.1", download: true));
    }

    [Fact]
    public void History_records_version_changes_and_reads_setup_outcomes()
    {
        using var dir = new TempDir();
        var h = new UpdateHistory(dir.Path);
        h.ObserveInstalled("aa01", "1.1.0");
        // Observing the same version again adds no line, so the two observed versions plus the ack
        // give three lines.
        h.ObserveInstalled("aa01", "1.1.0");
        h.ObserveInstalled("aa01", "1.2.0");
        h.Add("ack", "aa01", "1.2.0", null, "accepted");
        var lines = File.ReadAllLines(h.FileFor("aa01"));
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"installed\":\"1.1.0\"", lines[1]);

        // CRLF line ends are accepted. With two result lines the last one is returned, and no
        // version line gives a null version. A log whose only result is the other value gives
        // null, and so does empty text.
        Assert.Equal(("geri alındı", "1.2.0"), UpdateHistory.SetupResult("Sürüm: 1.2.0\r\nkopyalandı\r\nSonuç: geri alındı\r\n"));
        Assert.Equal(("kuruldu", (string?)null), UpdateHistory.SetupResult("Sonuç: başarısız\nSonuç: kuruldu"));
        Assert.Null(UpdateHistory.SetupResult("Sürüm: 1.2.0\nSonuç: başarısız"));
        Assert.Null(UpdateHistory.SetupResult(""));
    }

    [Fact]
    public void Installer_package_is_published_only_when_it_verifies()
    {
        using var dir = new TempDir();
        var pkg = new InstallerPackage(dir.Path, UpdateKeys.Trusted);
        Assert.Null(pkg.Current());
        var good = TestRelease.Folder(dir.Sub("good"), "2.0.0", 1, Encoding.ASCII.GetBytes("MZ installer"), "BELTARO-Installer.exe");
        // Publish verifies the signed manifest and the file, then returns the manifest of the
        // package now served.
        Assert.Equal("2.0.0", pkg.Publish(good).Version);

        var bad = TestRelease.Folder(dir.Sub("bad"), "2.1.0", 2, Encoding.ASCII.GetBytes("MZ other"), "BELTARO-Installer.exe");
        File.WriteAllText(Path.Combine(bad, "BELTARO-Installer.exe"), "MZ tampered");
        // A file that does not match its manifest is refused, and so is a manifest signed by a
        // foreign key. The earlier good package stays current and its file stays on disk.
        Assert.Throws<InvalidDataException>(() => pkg.Publish(bad));
        using var foreign = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Path.Combine(bad, "manifest.sig"),
            Convert.ToBase64String(TestRelease.Sign(File.ReadAllBytes(Path.Combine(bad, "manifest.json")), foreign)));
        Assert.Throws<InvalidDataException>(() => pkg.Publish(bad));

        Assert.Equal("2.0.0", pkg.Current()!.Version);
        Assert.Equal("MZ installer", File.ReadAllText(pkg.FilePath));
    }
}
