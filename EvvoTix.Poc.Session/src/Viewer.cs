/*
 * Viewer settings and statistics structs, each led by StructSize, plus a video sink contract that
 * sends encoded frames with timing, raises keyframe requests and says goodbye.
 */
namespace EvvoTix.Poc.Session;

public struct ViewerOptions
{
    public uint StructSize;
    public uint Vsync;
    /// <summary>
    /// Hwnd is pointer-sized, so this struct's size differs between 32-bit and 64-bit processes.
    /// </summary>
    public nint Hwnd;
}

public struct ViewerStats
{
    public uint StructSize;
    public uint State;
    public ulong FramesReceived, FramesDecoded, FramesPresented, FramesDropped;
    public uint VideoWidth, VideoHeight;
    public uint TargetWidth, TargetHeight;
    public uint NeedKeyframe;
    public uint GpuDecode;
    public double DecodeMsAvg;
    public double FpsPresented;
    public int LastResult;
    public uint Reserved;
}

public interface IVideoSink
{
    bool IsClosed { get; }
    event Action? KeyframeRequested;

    Task SendVideoAsync(ulong frameId, long captureUs, bool key,
        float encodeMs, ReadOnlySpan<byte> data, CancellationToken ct);

    Task ByeAsync(string reason);
}
