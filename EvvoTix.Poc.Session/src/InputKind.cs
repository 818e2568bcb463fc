/*
 * One-byte input event kinds numbered 1 to 5, with no zero member.
 */
namespace EvvoTix.Poc.Session;

    public enum InputKind : byte
    {
        MouseMove = 1,
        MouseButton = 2,
        MouseWheel = 3,
        Key = 4,
        KeyLocks = 5
    }
