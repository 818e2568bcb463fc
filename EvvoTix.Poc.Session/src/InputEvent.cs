using System.Buffers.Binary;

namespace EvvoTix.Poc.Session;

/// <summary>
/// İzleyiciden hosta giriş olayı; kablo biçimi 16 bayt, little-endian:
/// [0] Kind, [1] Code (fare düğmesi ya da tuş bayrakları), [2] Down (0/1), [3] 0,
/// [4..8) X, [8..12) Y, [12..16) Value (tekerlek adımı, sanal tuş kodu ya da kilit tuşu durumu).
/// </summary>
public readonly record struct InputEvent(InputKind Kind, byte Code = 0, bool Down = false, int X = 0, int Y = 0, int Value = 0)
{
    public const int Size = 16;

    public byte[] Encode()
    {
        var p = new byte[Size];
        p[0] = (byte)Kind;
        p[1] = Code;
        p[2] = Down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(4), X);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(8), Y);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(12), Value);
        return p;
    }

    /// <summary>Yalnız tam 16 baytlık, bilinen türde, Down alanı 0/1 ve ayrılmış baytı 0 olan olay geçer.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> p, out InputEvent e)
    {
        e = default;
        if (p.Length != Size || !Enum.IsDefined((InputKind)p[0]) || p[2] > 1 || p[3] != 0) return false;
        e = new InputEvent((InputKind)p[0], p[1], p[2] == 1,
            BinaryPrimitives.ReadInt32LittleEndian(p[4..]), BinaryPrimitives.ReadInt32LittleEndian(p[8..]),
            BinaryPrimitives.ReadInt32LittleEndian(p[12..]));
        return true;
    }
}
