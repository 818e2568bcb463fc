/*
 * One-byte frame type codes, grouped by high nibble, e.g. Video 0x10 beside KeyframeRequest 0x11.
 */
namespace EvvoTix.Poc.Session;

public enum FrameType : byte
{
    Json = 0x01,
    Video = 0x10,
    KeyframeRequest = 0x11,
    Input = 0x20,
    Ping = 0x30,
    Pong = 0x31,
    Stats = 0x40,
    Command = 0x41,
    Clipboard = 0x42,
    ClipboardData = 0x43,
    UpdateChunk = 0x50,
    Bye = 0x7F
}
