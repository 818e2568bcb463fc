using System.Buffers.Binary;

namespace EvvoTix.Poc.Session;

/// <summary>
/// <see cref="FrameStream"/> çerçevelerinin ikili gövdeleri (little-endian):
/// ping/pong zaman damgaları ve kare numaralı video.
/// </summary>
public static class Wire
{
    /// <summary>Video başlığı: u64 kare no | i64 yakalama µs | u8 anahtar | f32 kodlama ms.</summary>
    public const int VideoHeader = 21;

    public static byte[] Longs(params long[] v)
    {
        var p = new byte[v.Length * 8];
        for (int i = 0; i < v.Length; i++) BinaryPrimitives.WriteInt64LittleEndian(p.AsSpan(i * 8), v[i]);
        return p;
    }

    /// <summary>Gövde tam <paramref name="count"/> adet long değilse InvalidDataException.</summary>
    public static long[] ParseLongs(byte[] payload, int count)
    {
        if (payload.Length != count * 8) throw new InvalidDataException("zaman damgası uzunluğu");
        var v = new long[count];
        for (int i = 0; i < count; i++) v[i] = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(i * 8));
        return v;
    }

    /// <summary>Eş kanal videosu; <see cref="LockScreen.LockPipeProtocol.Video"/> ile aynı başlık, önünde kare numarası.</summary>
    public static byte[] Video(ulong frameId, long captureUs, bool key, float encodeMs, ReadOnlySpan<byte> data)
    {
        var p = new byte[VideoHeader + data.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(p, frameId);
        BinaryPrimitives.WriteInt64LittleEndian(p.AsSpan(8), captureUs);
        p[16] = key ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(17), encodeMs);
        data.CopyTo(p.AsSpan(VideoHeader));
        return p;
    }

    public static (ulong FrameId, long CaptureUs, bool Key, float EncodeMs, ReadOnlyMemory<byte> Data) ParseVideo(byte[] payload)
    {
        if (payload.Length <= VideoHeader) throw new InvalidDataException("video kısa");
        if (payload[16] > 1) throw new InvalidDataException("video anahtar alanı");
        float ms = BinaryPrimitives.ReadSingleLittleEndian(payload.AsSpan(17));
        // As on the lock pipe: an encode time that is not a plausible number means unknown (-1).
        if (!float.IsFinite(ms) || ms is < 0 or > 10_000) ms = -1;
        return (BinaryPrimitives.ReadUInt64LittleEndian(payload), BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(8)),
            payload[16] == 1, ms, payload.AsMemory(VideoHeader));
    }
}
