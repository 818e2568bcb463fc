/*
 * Plain structs for screen-capture settings, the capture's current state, per-frame counters and
 * timings, and one display output's position and device name; each begins with a StructSize field
 * and has no behaviour of its own.
 */
namespace EvvoTix.Poc.Session;

public struct CaptureOptions
{
    public uint StructSize;
    public uint AdapterIndex;
    public uint OutputIndex;
    public uint ConvertNv12; // 1 — output NV12, 0 — BGRA
}

public struct CaptureInfo
{
    public uint StructSize;
    public uint Method;
    public uint Width, Height;  // current size of the output
    public uint DxgiFormat;     // DXGI_FORMAT of the last frame
    public uint ConvertEnabled;
    public uint Reserved0;
    public uint Reserved1;
}

public struct FrameInfo
{
    public uint StructSize;
    public uint Width, Height;
    public uint ImageUpdated;
    public ulong FrameNumber;
    public uint AccumulatedFrames;
    public uint DirtyRectCount;
    public uint MoveRectCount;
    public uint PointerVisible;
    public double WaitMs;
    public double PresentToAcquireMs;
    public double CopyConvertMs;
}

/// <summary>
/// The struct must be unsafe because it holds the fixed DeviceName buffer, which stores its 64
/// bytes inline in the struct.
/// </summary>
public unsafe struct OutputInfo
{
    public uint StructSize;
    public uint AdapterIndex;
    public uint OutputIndex;
    public int Left, Top, Right, Bottom;
    /// <c>DXGI_MODE_ROTATION</c>: 1 — identity, 2 — 90°, 3 — 180°, 4 — 270°.
    public uint Rotation;
    public uint AttachedToDesktop;
    /// <c>DXGI_OUTPUT_DESC.DeviceName</c> — 64 bytes.
    public fixed byte DeviceName[64];
}
