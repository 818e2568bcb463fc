/*
 * Encoder settings and the metadata of one encoded frame, each struct led by a StructSize field
 * and holding only numbers.
 */
namespace EvvoTix.Poc.Session;

public struct EncoderOptions
{
    public uint StructSize;
    public uint BitrateKbps;
    public uint Fps;
    public uint GopFrames;
    public uint PreferHardware;
    public uint Reserved;
}

public struct EncodedFrame
{
    public uint StructSize;
    public uint Keyframe;
    public ulong TimestampUs;
    public uint Size;
    public uint Reserved;
    public double EncodeMs;
}
