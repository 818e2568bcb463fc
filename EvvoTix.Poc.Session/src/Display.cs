using System.Text;

namespace EvvoTix.Poc.Session;

/// <summary>Yakalanabilir bir ekran çıkışı: <see cref="Native.Outputs"/> satırı ve okunur adı.</summary>
public sealed class DisplayInfo
{
    public DisplayInfo(OutputInfo output) => Output = output;

    public OutputInfo Output { get; }

    /// <summary><c>DXGI_OUTPUT_DESC.DeviceName</c> (UTF-16, ör. <c>\\.\DISPLAY1</c>); boşsa null.</summary>
    public unsafe string? DeviceName
    {
        get
        {
            var o = Output;
            var name = Encoding.Unicode.GetString(o.DeviceName, 64);
            int end = name.IndexOf('\0');
            name = end < 0 ? name : name[..end];
            return name.Length == 0 ? null : name;
        }
    }

    public bool Attached => Output.AttachedToDesktop != 0;

    public string Describe() =>
        $"{DeviceName ?? "?"} {Output.Right - Output.Left}x{Output.Bottom - Output.Top} @{Output.Left},{Output.Top}";
}

/// <summary>Hostun yayınladığı ekran: izleyicinin istediği ekran numarası ve şu an yakalanan ekran.</summary>
public sealed class DisplayTarget(int? preferred)
{
    private int _changeRequested;

    /// <summary>Bağlı ekranlar arasındaki sıra numarası; null = birincil ekran.</summary>
    public int? Preferred { get; private set; } = preferred;

    /// <summary>Yalnız yakalama iş parçacığı değiştirir.</summary>
    public DisplayInfo? Current { get; set; }

    /// <summary>Başka bir ekran ister (ör. <see cref="HostCommands.Display"/> komutu); yakalama
    /// döngüsü bir sonraki turda geçer.</summary>
    public void Request(int? index)
    {
        Preferred = index;
        Volatile.Write(ref _changeRequested, 1);
    }

    /// <summary>İstek varsa true döner ve isteği tüketir.</summary>
    public bool TakeChangeRequest() => Interlocked.Exchange(ref _changeRequested, 0) != 0;
}

/// <summary>Hangi ekranın yakalanacağına karar verir.</summary>
public static class DisplaySelector
{
    public static IEnumerable<DisplayInfo> Enumerate() => Native.Outputs().Select(o => new DisplayInfo(o));

    /// <summary>
    /// İstenen ekran (bağlı ekranlar arasında sıra numarası) varsa o; yoksa şu an yakalanan ekran
    /// hâlâ bağlıysa o; o da yoksa birincil ekran (masaüstü 0,0'da başlayan), yoksa ilk bağlı ekran.
    /// Bağlı ekran yoksa null.
    /// </summary>
    public static DisplayInfo? Current(string? currentDeviceName, int? preferred)
    {
        var attached = Enumerate().Where(d => d.Attached).ToList();
        if (preferred is int i && i >= 0 && i < attached.Count) return attached[i];
        return attached.FirstOrDefault(d => currentDeviceName is not null && d.DeviceName == currentDeviceName)
            ?? attached.FirstOrDefault(d => d.Output.Left == 0 && d.Output.Top == 0)
            ?? attached.FirstOrDefault();
    }

    /// <summary>Aynı çıkış: aynı aygıt adı, bağdaştırıcı ve çıkış sırası (yakalama bunlarla açılır).</summary>
    public static bool SameTarget(DisplayInfo a, DisplayInfo b) =>
        a.DeviceName == b.DeviceName && a.Output.AdapterIndex == b.Output.AdapterIndex
        && a.Output.OutputIndex == b.Output.OutputIndex;

    public static bool SameRect(OutputInfo a, OutputInfo b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom && a.Rotation == b.Rotation;
}
