using System.Globalization;

namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Güncelleme sonrası yeniden bağlanma: BYE gerekçesi, yeniden bağlanma planı ve işaret dosyası.
/// </summary>
public static class UpdateRestart
{
    /// <summary>BYE gerekçesinin öneki.</summary>
    public const string Prefix = "beltaro-update-restart";

    public static string ByeReason(string version) => Prefix + ":" + version;

    /// <summary>BYE gerekçesinden sürüm numarasını çıkarır.</summary>
    public static bool IsUpdateRestart(string? why, out string version)
    {
        version = "";
        if (string.IsNullOrEmpty(why)) return false;
        // The prefix may appear anywhere in the reason, not only at the start, so text before it
        // is ignored.
        int i = why.IndexOf(Prefix + ":", StringComparison.Ordinal);
        if (i < 0) return false;
        // Skips the prefix plus the colon; for "beltaro-update-restart: 1.2 " the version is
        // "1.2". A reason ending in the colon gives an empty version but still returns true.
        version = why[(i + Prefix.Length + 1)..].Trim();
        if (version.Length > 40) version = version[..40]; // sınır dışı değer UI'ın üstünü doldurmasın
        return true;
    }

    public static class ReconnectPlan
    {
        public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan Interval     = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan AssumeRestartedAfter = TimeSpan.FromSeconds( 12);
        public static readonly TimeSpan GiveUpAfter     = TimeSpan.FromMinutes(3);
    }

    public enum ReconnectStep
    {
        /// <summary>Host henüz çıkmadı — hiçbir şey yapmıyoruz, sonraki turu bekle.</summary>
        Wait,
        /// <summary>Bağlan.</summary>
        Connect,
        /// <summary>Çıktık ama geri dönmedi — vazgeç.</summary>
        GiveUp,
    }

    /// <summary>
    /// Saf çekirdek: host bir kez listeden silindikten sonra tekrar görülürse ya da yeterli süre geçtiyse
    /// bağlanmayı gösterir. Ne zamanlayıcı ne UI bilgisi — test bunu sürer.
    /// </summary>
    public sealed class ReconnectTracker
    {
        private bool _sawGone;
        public ReconnectStep Observe(bool listed, TimeSpan sinceBye)
        {
            // Checked first, so after three minutes the result is GiveUp even if the host is
            // listed again.
            if (sinceBye > ReconnectPlan.GiveUpAfter)
                return ReconnectStep.GiveUp;
            if (!listed)
            {
                // Once set this never resets, so a later listing connects immediately regardless
                // of elapsed time.
                _sawGone = true;
                return ReconnectStep.Wait;
            }
            // Without having seen the host disappear, a listed host is only trusted as restarted
            // after 12 seconds; before that it may still be the old process.
            if (!_sawGone && sinceBye < ReconnectPlan.AssumeRestartedAfter)
                return ReconnectStep.Wait;
            return ReconnectStep.Connect;
        }

        public bool SawRestart => _sawGone;
    }

    /// <summary>
    /// İşaret: güncellemeden çıkan süreç bunu bırakır, yeni süreç okuyup siler.
    /// </summary>
    public sealed class Marker
    {
        private readonly string _dir;
        private readonly TimeProvider _clock;

        public Marker(string dir, TimeProvider clock)
        {
            _dir = dir;
            _clock = clock;
        }
        public const string FileName = "update-restart.txt";
        private string PathOf => Path.Combine(_dir, FileName);

        /// <summary>
        /// "&lt;unix-sn&gt; &lt;kilit-mi&gt;" yazar.
        /// </summary>
        public void Write(bool lockIfNotReconnected)
        {
            Directory.CreateDirectory(_dir);
            // Invariant culture keeps the seconds free of group separators, so Take can parse them
            // with NumberStyles.None. Example: "1700000000 1".
            File.WriteAllText(PathOf,
                $"{_clock.GetUtcNow().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)} {(lockIfNotReconnected ? 1 : 0)}");
        }

        /// <summary>
        /// Oku ve (varsa) sil; değer geçerliyse kilit-mi'yi döner, yoksa/bayatsa null.
        /// </summary>
        public bool? Take()
        {
            try
            {
                if (!File.Exists(PathOf)) return null;
                var t = File.ReadAllText(PathOf).Trim().Split(' ');
                // Deleted before validation, so a malformed or stale marker is consumed and never
                // read twice.
                File.Delete(PathOf);
                if (t.Length != 2 || !long.TryParse(t[0], NumberStyles.None, CultureInfo.InvariantCulture, out long unix))
                    return null;
                var age = _clock.GetUtcNow() - DateTimeOffset.FromUnixTimeSeconds(unix);
                // Up to 30 seconds in the future is tolerated for clock skew; older than Validity
                // (10 minutes) counts as stale.
                if (age < TimeSpan.FromSeconds(-30) || age > Validity) // saat kayması da bayat sayılır
                    return null;
                // Any second field other than "1" means no lock.
                return t[1] == "1";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        public void Clear()
        {
            try { File.Delete(PathOf); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        public static readonly TimeSpan Validity  = TimeSpan.FromMinutes(10);

        public static readonly TimeSpan LockGrace = TimeSpan.FromSeconds(90);
    }
}
