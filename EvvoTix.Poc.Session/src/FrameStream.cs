using System.Buffers.Binary;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

// Control/video side stream framing: [u32 LE length (type+payload)][u8 type][payload].
// The control cap is small (JSON messages), video frames get a larger cap; an oversized frame is rejected on both ends.
public sealed class FrameStream : IAsyncDisposable
{
    public const int MaxControl = 64 * 1024;
    public const int MaxVideo = 8 * 1024 * 1024;
    // Clipboard manifests can be much larger than control messages.
    public const int MaxClipboardManifest = 4 * 1024 * 1024;

    private readonly Stream _s;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly byte[] _hdr = new byte[5];
    // Several writers share this stream. A write cancelled in the middle of a frame leaves the stream
    // unusable, so it is marked broken and closed.
    private volatile bool _broken;

    public FrameStream(Stream s) => _s = s;
    public Stream Inner => _s;

    public static int MaxFor(FrameType t) => t == FrameType.Video ? MaxVideo
        : t == FrameType.Clipboard ? MaxClipboardManifest : MaxControl;

    public long BytesRead { get; private set; }
    public long BytesWritten { get; private set; }

    public async Task WriteAsync(FrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        // The length counts the type byte, so the payload may be at most cap minus one: 65,535
        // bytes for a control frame.
        if (payload.Length + 1 > MaxFor(type))
            throw new InvalidDataException($"çerçeve çok büyük: {type} {payload.Length}");
        // A fresh header buffer per call, since _hdr belongs to the reader and a reader may run
        // concurrently with a writer.
        var h = new byte[5];
        BinaryPrimitives.WriteUInt32LittleEndian(h, (uint)(payload.Length + 1));
        h[4] = (byte)type;
        await _write.WaitAsync(ct).ConfigureAwait(false);
        var started = false;
        try
        {
            if (_broken)
                throw new IOException("bağlantı yarım çerçeve nedeniyle kapatıldı");
            // Cancellation before this point (at the gate or on a broken stream) leaves the stream
            // as it was.
            started = true; // If the token was cancelled while waiting at the gate, nothing has been written - the stream stays clean
            await _s.WriteAsync(h, ct).ConfigureAwait(false);
            if (payload.Length > 0)
                await _s.WriteAsync(payload, ct).ConfigureAwait(false);
            await _s.FlushAsync(ct).ConfigureAwait(false);
            // Counts header plus payload: a 10-byte payload adds 15.
            BytesWritten += payload.Length + 5;
        }
        catch (OperationCanceledException) when (started)
        {
            // A frame may have been written only in part; the receiver could no longer find frame boundaries,
            // so the stream is closed.
            _broken = true;
            try { await _s.DisposeAsync().ConfigureAwait(false); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            throw;
        }
        finally { _write.Release(); }
    }

    public Task WriteJsonAsync<T>(T message, CancellationToken ct = default) =>
        WriteAsync(FrameType.Json, JsonSerializer.SerializeToUtf8Bytes(message, Json.Options), ct);

    public async Task<(FrameType Type, byte[] Payload)?> ReadAsync(CancellationToken ct = default)
    {
        if (!await ReadExactAsync(_hdr.AsMemory(0, 5), ct).ConfigureAwait(false))
            return null; // clean close
        var len = BinaryPrimitives.ReadUInt32LittleEndian(_hdr);
        // Unknown type bytes are not rejected here; they get the control cap.
        var type = (FrameType)_hdr[4];
        // The cap is chosen by the type byte before the payload is allocated, so a bad header
        // cannot force a huge allocation; a zero length has no room for the type byte.
        if (len < 1 || len > MaxFor(type))
            throw new InvalidDataException($"geçersiz çerçeve uzunluğu {len} ({type})");
        var payload = new byte[len - 1];
        if (payload.Length > 0 && !await ReadExactAsync(payload, ct).ConfigureAwait(false))
            throw new EndOfStreamException("çerçeve yarıda kesildi");
        // len already includes the type byte, so adding 4 gives header plus payload, matching
        // BytesWritten.
        BytesRead += len + 4;
        return (type, payload);
    }

    public async Task<JsonElement?> ReadJsonAsync(CancellationToken ct = default)
    {
        var f = await ReadAsync(ct).ConfigureAwait(false);
        if (f is null)
            return null;
        if (f.Value.Type != FrameType.Json)
            throw new InvalidDataException($"JSON bekleniyordu: {f.Value.Type}");
        // Clone detaches the element from the JsonDocument, which is not disposed here.
        return JsonDocument.Parse(f.Value.Payload).RootElement.Clone();
    }

    private async Task<bool> ReadExactAsync(Memory<byte> buf, CancellationToken ct)
    {
        var got = 0;
        while (got < buf.Length)
        {
            var n = await _s.ReadAsync(buf[got..], ct).ConfigureAwait(false);
            if (n == 0)
            {
                // End of stream before any header byte is a normal close; mid-frame it is an
                // error.
                if (got == 0)
                    return false;
                throw new EndOfStreamException("bağlantı çerçeve ortasında kapandı");
            }

            got += n;
        }

        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await _s.DisposeAsync().ConfigureAwait(false);
        _write.Dispose();
    }
}
