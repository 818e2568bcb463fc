/*
 * Defines the 8-byte frame header and the payload encoders and parsers for the lock channel.
 * Integers are little-endian. SentBy and LengthOk hold the per-direction and per-type length
 * rules. ParseHeader applies them on reading, and LockPipeConnection.WriteAsync checks them before
 * calling Header, so both ends enforce the same limits. Every parser throws InvalidDataException
 * on malformed input.
 */
using System.Buffers.Binary;
using System.Text;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Kilit ekranı kanalının protokolü: küçük ikili çerçeveler, yayın uzunluk tavanı ve her yön için
/// gönderilmesine izin verilen mesaj türleri.
/// <para>Çerçeve: <c>[1] sürüm [1] mesaj türü [2] ayrılmış [4] uint32 LE gövde uzunluğu</c> + gövde. Gövdesiz iletilerde uzunluk 0'dır.</para>
/// </summary>
public static class LockPipeProtocol
{
    /// <summary>
    /// ParseHeader rejects any other value in byte 0, so both ends must use the same version.
    /// </summary>
    public const byte Version = 1;
    public const int HeaderSize = 8;

    /// <summary>Video gövdesinin başlığı: yakalama zamanı (long, mikrosaniye), anahtar kare (byte), kodlama süresi (float, ms).</summary>
    public const int VideoHeader = 13;

    /// <summary>Video gövdesinin üst sınırı: bozuk bir gövde bellek patlatmasın.</summary>
    public const int MaxVideo = 8 * 1024 * 1024;

    /// <summary>Durum metninin bayt olarak üst sınırı.</summary>
    public const int MaxStatusText = 200;

    public const uint MinKbps = 200;
    /// <summary>
    /// Only ParseStart enforces this range. Start encodes any kbps, so an out-of-range value is
    /// rejected on the receiving end.
    /// </summary>
    public const uint MaxKbps = 50_000;

    /// <summary>Mesaj türünü bu rol gönderebilir mi?</summary>
    public static bool SentBy(LockMsg type, LockRole sender)
    {
        // Bye may travel in either direction. Any type not listed is refused for both roles.
        switch (type)
        {
            case LockMsg.Hello:
            case LockMsg.Video:
            case LockMsg.Status:
            case LockMsg.Desktop:
                return sender == LockRole.Agent;
            case LockMsg.Start:
            case LockMsg.Stop:
            case LockMsg.Keyframe:
            case LockMsg.Input:
            case LockMsg.ElevatedInput:
            case LockMsg.Display:
                return sender == LockRole.Host;
            case LockMsg.Bye:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Gövde uzunluğunun mesajın kendi yapısına uygunluğu (videonun en azı başlığı aşar).</summary>
    public static bool LengthOk(LockMsg type, long length)
    {
        // Examples: the smallest Video body is 14 bytes (13 header bytes plus 1 data byte), and a
        // Status body is 1 to 201 bytes.
        switch (type)
        {
            case LockMsg.Hello:
                return length == 8; // oturum kimliği + pid
            case LockMsg.Start:
                return length == 5; // kbps + donanım bayrağı
            case LockMsg.Stop:
            case LockMsg.Keyframe:
            case LockMsg.Bye:
                return length == 0;
            case LockMsg.Input:
            case LockMsg.ElevatedInput:
                return length == InputEvent.Size;
            case LockMsg.Video:
                return length is > VideoHeader and <= MaxVideo;
            case LockMsg.Status:
                return length is >= 1 and <= 1 + MaxStatusText;
            case LockMsg.Desktop:
                return length == 1;
            case LockMsg.Display:
                return length == 4;
            default:
                return false;
        }
    }

    /// <summary>
    /// Bytes 2 and 3 stay zero as the reserved field that ParseHeader requires. The length is not
    /// checked here.
    /// </summary>
    public static byte[] Header(LockMsg type, int length)
    {
        byte[] header = new byte[HeaderSize];
        header[0] = Version;
        header[1] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)length);
        return header;
    }

    /// <summary>8 baytlık başlığı doğrular: sürüm, bilinen tür, ayrılmış alanın sıfır olması, gönderenin rolü ve gövde uzunluğu.</summary>
    public static (LockMsg Type, int Length) ParseHeader(ReadOnlySpan<byte> h, LockRole sender)
    {
        if (h.Length != HeaderSize)
        {
            throw new InvalidDataException("kısa başlık");
        }

        if (h[0] != Version)
        {
            throw new InvalidDataException($"protokol sürümü uyuşmuyor ({h[0]})");
        }

        if (h[2] != 0 || h[3] != 0)
        {
            throw new InvalidDataException("ayrılmış alan sıfır değil");
        }

        var type = (LockMsg)h[1];
        // Bytes that are not named LockMsg values are rejected before any role or length check.
        if (!Enum.IsDefined(type))
        {
            throw new InvalidDataException($"bilinmeyen mesaj türü {h[1]}");
        }

        if (!SentBy(type, sender))
        {
            throw new InvalidDataException($"{type} bu taraftan gönderilemez");
        }

        // LengthOk caps every type at MaxVideo, so the later cast to int cannot go negative even
        // for lengths near uint.MaxValue.
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
        if (!LengthOk(type, length))
        {
            throw new InvalidDataException($"{type} uzunluğu geçersiz ({length})");
        }

        return (type, (int)length);
    }

    // --- gövdeler ---

    /// <summary>Hello gövdesi: oturum kimliği + aracı pid.</summary>
    public static byte[] Hello(int sessionId, int pid)
    {
        byte[] p = new byte[8];
        // A negative id wraps to a large uint, which ParseHello then rejects.
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)sessionId);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(4), (uint)pid);
        return p;
    }

    public static (int SessionId, int Pid) ParseHello(ReadOnlySpan<byte> p)
    {
        if (p.Length != 8)
        {
            throw new InvalidDataException("hello uzunluğu");
        }

        uint sid = BinaryPrimitives.ReadUInt32LittleEndian(p);
        uint pid = BinaryPrimitives.ReadUInt32LittleEndian(p[4..]);

        // A session id above 65535, a pid of zero, or a pid above int.MaxValue fails the check.
        if (sid > 65535 || pid == 0 || pid > int.MaxValue)
        {
            throw new InvalidDataException("hello değerleri geçersiz");
        }

        return ((int)sid, (int)pid);
    }

    /// <summary>Start gövdesi: hedef bant genişliği (kbps) + donanım kodlamayı tercih bayrağı.</summary>
    public static byte[] Start(uint kbps, bool preferHardware)
    {
        byte[] p = new byte[5];
        BinaryPrimitives.WriteUInt32LittleEndian(p, kbps);
        p[4] = preferHardware ? (byte)1 : (byte)0;
        return p;
    }

    public static (uint Kbps, bool PreferHardware) ParseStart(ReadOnlySpan<byte> p)
    {
        if (p.Length != 5)
        {
            throw new InvalidDataException("start uzunluğu");
        }

        uint kbps = BinaryPrimitives.ReadUInt32LittleEndian(p);
        // The flag byte must be exactly 0 or 1.
        if (kbps is < MinKbps or > MaxKbps || p[4] > 1)
        {
            throw new InvalidDataException("start değerleri geçersiz");
        }

        return (kbps, p[4] == 1);
    }

    /// <summary>Giriş gövdesi: 16 baytlık olay (bkz. <see cref="InputEvent"/>).</summary>
    public static InputEvent ParseInput(ReadOnlySpan<byte> p)
    {
        if (!InputEvent.TryDecode(p, out InputEvent ev))
        {
            throw new InvalidDataException("giriş olayı geçersiz");
        }

        return ev;
    }

    public static byte[] Video(long captureUs, bool key, float encodeMs, ReadOnlySpan<byte> data)
    {
        // Empty data is refused, and the total must fit MaxVideo, mirroring LengthOk for Video.
        if (data.Length == 0 || VideoHeader + data.Length > MaxVideo)
        {
            throw new ArgumentException("video boyutu", nameof(data));
        }

        byte[] p = new byte[VideoHeader + data.Length];
        // The layout is: bytes 0–7 capture time, byte 8 key flag, bytes 9–12 encode time, then the
        // data from byte 13 on.
        BinaryPrimitives.WriteInt64LittleEndian(p, captureUs);
        p[8] = key ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(9), encodeMs);
        data.CopyTo(p.AsSpan(VideoHeader));
        return p;
    }

    public static (long CaptureUs, bool Key, float EncodeMs, ReadOnlyMemory<byte> Data) ParseVideo(byte[] p)
    {
        if (p.Length <= VideoHeader)
        {
            throw new InvalidDataException("video kısa");
        }

        if (p[8] > 1)
        {
            throw new InvalidDataException("video anahtar alanı");
        }

        float ms = BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(9));
        // An encode time that is NaN, infinite or outside 0–10000 becomes -1 instead of rejecting
        // the frame. For example, 12000 becomes -1.
        if (!float.IsFinite(ms) || ms is < 0 or > 10_000)
        {
            ms = -1;
        }

        // AsMemory slices p without copying, so the returned data shares p's buffer.
        return (BinaryPrimitives.ReadInt64LittleEndian(p), p[8] == 1, ms, p.AsMemory(VideoHeader));
    }

    /// <summary>Durum gövdesi: durum kodu + tanılama metni (UTF-8, en fazla <see cref="MaxStatusText"/> bayt).</summary>
    public static byte[] Status(LockAgentState state, string text)
    {
        // Clean caps the text at 200 chars, but non-ASCII chars take 2 to 4 UTF-8 bytes, so the
        // byte count can still exceed the cap.
        byte[] body = Encoding.UTF8.GetBytes(Clean(text));
        if (body.Length > MaxStatusText)
        {
            int cut = MaxStatusText;
            // This steps back past continuation bytes (10xxxxxx), so the cut never splits a
            // character. For example, if bytes 199–200 form one character, cut goes from 200 to
            // 199 and that whole character is dropped.
            while (cut > 0 && (body[cut] & 0xC0) == 0x80)
            {
                cut--;
            }

            body = body[..cut];
        }

        byte[] p = new byte[1 + body.Length];
        p[0] = (byte)state;
        body.CopyTo(p, 1);
        return p;
    }

    public static (LockAgentState State, string Message) ParseStatus(ReadOnlySpan<byte> p)
    {
        if (p.Length is < 1 or > 1 + MaxStatusText)
        {
            throw new InvalidDataException("durum uzunluğu");
        }

        // The state byte must be a defined LockAgentState value.
        var state = (LockAgentState)p[0];
        if (!Enum.IsDefined(state))
        {
            throw new InvalidDataException("bilinmeyen durum");
        }

        string text;
        try
        {
            // The strict decoder throws on invalid sequences, and the error is rethrown as
            // InvalidDataException.
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(p[1..]);
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException("durum metni UTF-8 değil");
        }

        // Received text is cleaned again, so control chars from the peer are also replaced.
        return (state, Clean(text));
    }

    /// <summary>Denetim karakterleri (satır başı dâhil) teşhis satırını bozmasın diye boşluğa çevrilir;
    /// metin en fazla <see cref="MaxStatusText"/> karakterle sınırlanır.</summary>
    private static string Clean(string s)
    {
        var clean = new StringBuilder(Math.Min(s.Length, MaxStatusText));
        foreach (char c in s)
        {
            // The cap counts UTF-16 chars, not bytes, which is why Status trims bytes separately.
            if (clean.Length >= MaxStatusText)
            {
                break;
            }

            clean.Append(char.IsControl(c) ? ' ' : c);
        }

        return clean.ToString();
    }
}
