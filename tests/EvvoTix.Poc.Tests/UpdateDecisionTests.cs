/*
 * Checks the decision parts of the update flow with no network. These cover manifest verdicts from
 * signature, product, version and sequence, and package checks of hash and signature. They also
 * cover version ordering, when an update notice is shown or snoozed, how a pushed offer maps to a
 * host action, and how a restart after an update is recognised and reconnected. Each test makes
 * fresh P-256 keys, so trust comes only from the public key list passed in.
 */
using System.Security.Cryptography;
using System.Text;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Tests;

public class UpdateDecisionTests
{
    /// <summary>
    /// Size and sha256 come from setup, or from a single zero byte when none is given, so only the
    /// package tests need real bytes.
    /// </summary>
    static byte[] Manifest(string version, long sequence, string product = UpdateManifest.ProductName, byte[]? setup = null) =>
        Encoding.UTF8.GetBytes($$"""
            {"product":"{{product}}","channel":"stable","version":"{{version}}","sequence":{{sequence}},
             "platform":"win-x64","published":"2026-01-01T00:00:00Z",
             "setup":{"name":"BELTARO-Setup.exe","url":"u","size":{{setup?.Length ?? 1}},"sha256":"{{Convert.ToHexString(SHA256.HashData(setup ?? [0]))}}","sigUrl":"s"} }
            """);

    [Fact]
    public void Signed_manifest_and_package_are_checked_before_install()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[][] trusted = [key.ExportSubjectPublicKeyInfo()];
        var setup = Encoding.ASCII.GetBytes("MZ setup bytes");
        var m = Manifest("1.2.0", 7, setup: setup);

        // The installed version is 1.1.9 on the stable channel, with 6 as the last seen sequence.
        // Sequence 7 and version 1.2.0 therefore give Newer.
        var (verdict, manifest) = UpdateVerifier.Check(m, key.SignData(m, HashAlgorithmName.SHA256), trusted, "1.1.9", "stable", 6);
        Assert.Equal(UpdateVerdict.Newer, verdict);

        using var dir = new TempDir();
        var path = dir.Sub("setup.exe");
        File.WriteAllBytes(path, setup);
        Assert.True(UpdateVerifier.VerifyPackage(path, manifest!, key.SignData(setup, HashAlgorithmName.SHA256), trusted, out var why), why);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The right bytes signed by a key outside the trusted list fail on the signature.
        Assert.False(UpdateVerifier.VerifyPackage(path, manifest!, other.SignData(setup, HashAlgorithmName.SHA256), trusted, out why));
        Assert.Equal("paket imzası geçersiz", why);
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("MZ setup bytez"));
        // One changed byte with a valid signature over the original bytes fails on the hash.
        Assert.False(UpdateVerifier.VerifyPackage(path, manifest!, key.SignData(setup, HashAlgorithmName.SHA256), trusted, out why));
        Assert.Equal("SHA-256 manifestle uyuşmuyor", why);
        File.WriteAllBytes(path, [1]);
        // A one-byte file with an empty signature must fail as well, returning false instead of
        // throwing.
        Assert.False(UpdateVerifier.VerifyPackage(path, manifest!, [], trusted, out why));
    }

    [Fact]
    public void Manifest_verdicts_refuse_unsigned_stale_and_foreign_packages()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[][] trusted = [key.ExportSubjectPublicKeyInfo()];
        (UpdateVerdict, UpdateManifest?) Check(byte[] m, string installed = "1.0.0", long seq = 5) =>
            UpdateVerifier.Check(m, key.SignData(m, HashAlgorithmName.SHA256), trusted, installed, "stable", seq);

        var good = Manifest("1.2.0", 5);
        // A zero-filled 64-byte signature is BadSignature. A correct signature checked against an
        // empty trusted list is BadSignature too, so an empty key list accepts nothing.
        Assert.Equal(UpdateVerdict.BadSignature, UpdateVerifier.Check(good, new byte[64], trusted, "1.0.0", "stable", 5).Verdict);
        Assert.Equal(UpdateVerdict.BadSignature, UpdateVerifier.Check(good, key.SignData(good, HashAlgorithmName.SHA256), [], "1.0.0", "stable", 5).Verdict);
        // A seen sequence of 6 above the manifest's 5 is a replay. The other cases pass an equal
        // sequence of 5 and get different verdicts, so an equal sequence is not a replay.
        Assert.Equal(UpdateVerdict.Replay, Check(good, seq: 6).Item1);
        // Version parts compare as numbers, so 1.10.0 is above 1.2.0 and the offer is a downgrade.
        Assert.Equal(UpdateVerdict.Downgrade, Check(good, installed: "1.10.0").Item1);
        // Build metadata after the plus sign is ignored, so this installed version equals 1.2.0.
        Assert.Equal(UpdateVerdict.UpToDate, Check(good, installed: "1.2.0+build7").Item1);
        Assert.Equal(UpdateVerdict.WrongProduct, Check(Manifest("1.2.0", 5, "beltaro host")).Item1);
        // A product field that is not a string gives Malformed with no manifest.
        Assert.Equal((UpdateVerdict.Malformed, null), Check("{\"product\":1}"u8.ToArray()));

        // Pre-release numbers compare as numbers, so 9 comes before 12. A release ranks above its
        // pre-releases, a shorter pre-release ranks first, and an unparsable version ranks below
        // 0.0.1.
        Assert.True(UpdateVerifier.CompareVersions("1.0.0-poc.9", "1.0.0-poc.12") < 0);
        Assert.True(UpdateVerifier.CompareVersions("1.0.0", "1.0.0-poc.12") > 0);
        Assert.True(UpdateVerifier.CompareVersions("1.0.0-poc", "1.0.0-poc.1") < 0);
        Assert.True(UpdateVerifier.CompareVersions("garbage", "0.0.1") < 0);
    }

    [Fact]
    public void Notice_waits_for_idle_and_later_snoozes_that_version_only()
    {
        var clock = new ManualClock(DateTimeOffset.Parse("2026-01-01T10:00:00Z"));
        var n = new UpdateNotice(clock);
        // A version found during an active session waits. The prompt comes on the first tick with
        // no session, and it comes only once.
        Assert.Equal(UpdateNoticeAction.WaitForIdle, n.Found("1.2.0", sessionActive: true));
        Assert.Equal(UpdateNoticeAction.None, n.Tick(sessionActive: true));
        Assert.Equal(UpdateNoticeAction.Prompt, n.Tick(sessionActive: false));
        Assert.Equal(UpdateNoticeAction.None, n.Tick(sessionActive: false));

        // Later snoozes only the version just prompted, so a different version prompts at once.
        n.Later();
        Assert.Equal(UpdateNoticeAction.None, n.Found("1.2.0", false));
        Assert.Equal(UpdateNoticeAction.Prompt, n.Found("1.3.0", false));
        n.Later();
        // After the full Snooze time, the snoozed version prompts again.
        clock.Advance(UpdateNotice.Snooze);
        Assert.Equal(UpdateNoticeAction.Prompt, n.Found("1.3.0", false));
    }

    [Fact]
    public void Pushed_offers_install_only_when_forced_and_safe()
    {
        // The arguments are mode, twinCatHere, maintenance and failedBefore. A plain offer only
        // prompts. A forced offer is refused while twinCatHere is set outside maintenance,
        // installs under maintenance, and is refused with a reason when failedBefore is set.
        Assert.Equal((UpdatePush.HostAction.Prompt, null), UpdatePush.Decide(OfferMode.Offer, true, false, true));
        Assert.Equal(UpdatePush.HostAction.Refuse, UpdatePush.Decide(OfferMode.Force, twinCatHere: true, maintenance: false, false).Action);
        Assert.Equal((UpdatePush.HostAction.Install, null), UpdatePush.Decide(OfferMode.Force, true, maintenance: true, false));
        Assert.Equal("bu sürüm burada daha önce geri alındı", UpdatePush.Decide(OfferMode.Force, false, false, failedBefore: true).Reason);
        // ModeText and ParseMode round-trip every mode. An unknown text such as "Force" parses as
        // None.
        foreach (var m in Enum.GetValues<OfferMode>()) Assert.Equal(m, UpdatePush.ParseMode(UpdatePush.ModeText(m)));
        Assert.Equal(OfferMode.None, UpdatePush.ParseMode("Force"));
    }

    [Fact]
    public void Restart_after_update_is_recognised_and_reconnected()
    {
        // The bye reason is found inside a longer close message, and the version comes back
        // trimmed.
        Assert.True(UpdateRestart.IsUpdateRestart("karşı taraf sonlandırdı: " + UpdateRestart.ByeReason(" 1.2 "), out var v));
        Assert.Equal("1.2", v);
        Assert.False(UpdateRestart.IsUpdateRestart(null, out _));

        var t = new UpdateRestart.ReconnectTracker();
        // The host is still listed at 5 seconds, so the tracker waits. At 13 seconds it says to
        // connect.
        Assert.Equal(UpdateRestart.ReconnectStep.Wait, t.Observe(listed: true, TimeSpan.FromSeconds(5)));
        Assert.Equal(UpdateRestart.ReconnectStep.Connect, t.Observe(true, TimeSpan.FromSeconds(13)));
        // The host is unlisted at 4 seconds, so the tracker waits. Once the host is listed at 5
        // seconds it connects, and at 4 minutes it gives up.
        var t2 = new UpdateRestart.ReconnectTracker();
        Assert.Equal(UpdateRestart.ReconnectStep.Wait, t2.Observe(false, TimeSpan.FromSeconds(4)));
        Assert.Equal(UpdateRestart.ReconnectStep.Connect, t2.Observe(true, TimeSpan.FromSeconds(5)));
        Assert.Equal(UpdateRestart.ReconnectStep.GiveUp, t2.Observe(true, TimeSpan.FromMinutes(4)));

        using var dir = new TempDir();
        var clock = new ManualClock(DateTimeOffset.Parse("2026-01-01T10:00:00Z"));
        var marker = new UpdateRestart.Marker(dir.Path, clock);
        // The marker can be taken once and then reads as null. A marker older than Validity also
        // reads as null.
        marker.Write(lockIfNotReconnected: true);
        Assert.True(marker.Take());
        Assert.Null(marker.Take());
        marker.Write(false);
        clock.Advance(UpdateRestart.Marker.Validity + TimeSpan.FromSeconds(1));
        Assert.Null(marker.Take());
    }
}
