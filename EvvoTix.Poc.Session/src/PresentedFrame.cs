/*
 * Timing of one shown frame: an id, microsecond stamps, and decode time in milliseconds.
 */
namespace EvvoTix.Poc.Session;

public struct PresentedFrame
{
    public ulong FrameId;
    public ulong ReceivedUs;
    public ulong PresentedUs;
    public double DecodeMs;
}
