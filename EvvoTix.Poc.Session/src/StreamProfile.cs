namespace EvvoTix.Poc.Session;

/// <summary>Kodlayıcı ve yakalama bütçesi: saniyede en çok kare, bant genişliği tavanı, iş parçacığı önceliği.</summary>
public sealed class StreamProfile(int maxFps, uint kbps, bool lowerPriority)
{
    /// <summary>Etkileşimli oturumun olağan profili: 30 fps, <see cref="LockScreen.LockPipeProtocol.MaxKbps"/> tavanı.</summary>
    public static StreamProfile Standard { get; } = new(30, LockScreen.LockPipeProtocol.MaxKbps, false);

    public int MaxFps { get; } = maxFps;
    public uint Kbps { get; } = kbps;
    public bool LowerPriority { get; } = lowerPriority;
}
