using System.Text.Json;

namespace EvvoTix.Poc.Session.Update;

/// <summary>Sunucudan gelen güncelleme teklifini istemci tarafında ayıklar ve host'un tepkisini hesaplar.</summary>
public static class UpdatePush
{
    /// <summary>Server, hello yanıtındaki caps listesinde bunu görünce <c>update-offer</c> gönderebilir.</summary>
    public const string Cap = "upd1";

    public const string OfferType = "update-offer";

    public const string CancelType = "update-cancel";

    /// <summary>Host'un bir teklife tepkisi.</summary>
    public enum HostAction { Prompt, Install, Refuse }

    /// <summary>
    /// Tepkiyi nasıl seçtiğimiz.
    /// <list type="bullet">
    /// <item><description>force değilse: host kullanıcıya sorar;</description></item>
    /// <item><description>force + TwinCAT: bakım modu yoksa kurmayız, zorlasa bile;</description></item>
    /// <item><description>force + bu cihazda önce geri alındı: reddet;</description></item>
    /// <item><description>force: sessiz kur.</description></item>
    /// </list>
    /// </summary>
    public static (HostAction Action, string? Reason) Decide(
        OfferMode mode, bool twinCatHere, bool maintenance, bool failedBefore)
    {
        if (mode != OfferMode.Force)
            return (HostAction.Prompt, null);
        // Maintenance is only consulted on TwinCAT devices; elsewhere a forced offer installs even
        // without it.
        if (twinCatHere && !maintenance)
            return (HostAction.Refuse, "bakım modu yok (TwinCAT)");
        // Checked after the TwinCAT rule, so a TwinCAT device without maintenance mode reports
        // that reason even if this version was rolled back here before.
        if (failedBefore)
            return (HostAction.Refuse, "bu sürüm burada daha önce geri alındı");
        return (HostAction.Install, null);
    }

    /// <summary>
    /// Any mode other than Offer or Force, including None, maps to "none", so
    /// ParseMode(ModeText(m)) returns m for every defined value.
    /// </summary>
    public static string ModeText(OfferMode m) => m switch
    {
        OfferMode.Offer => "offer",
        OfferMode.Force => "force",
        _ => "none",
    };

    /// <summary>
    /// Matching is exact and case-sensitive; "Force" or an unknown string yields None rather than
    /// an error.
    /// </summary>
    public static OfferMode ParseMode(string s) => s switch
    {
        "offer" => OfferMode.Offer,
        "force" => OfferMode.Force,
        _ => OfferMode.None,
    };
}
