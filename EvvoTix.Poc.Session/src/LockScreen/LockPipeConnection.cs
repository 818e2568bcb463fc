using System.Buffers.Binary;
using System.IO.Pipes;

namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Pipe üzerinde çerçeveli, çift yönlü kanal: <see cref="LockPipeProtocol"/> çerçeveleri, tek yazma kilidi
/// ve gelen çerçevelerin doğrulanarak okunması. Hem hizmet hem aracı tarafı bu kanalı kullanır.</summary>
public sealed class LockPipeConnection : IAsyncDisposable
{
    /// <summary>Akışı verilen rolle sarar; karşı tarafın rolü bundan türetilir.</summary>
    public LockPipeConnection(Stream s, LockRole me)
    {
        _s = s;
        _me = me;
    }

    /// <summary>Kendi rolü.</summary>
    public LockRole Role
    {
        get
        {
            return _me;
        }
    }

    /// <summary>Karşı tarafın rolü.</summary>
    private LockRole Peer
    {
        get
        {
            return _me == LockRole.Agent ? LockRole.Host : LockRole.Agent;
        }
    }

    /// <summary>Bir çerçeve okur; bağlantı çerçeveler arasında kapanırsa null döner.</summary>
    public async Task<(LockMsg Type, byte[] Payload)?> ReadAsync(CancellationToken ct)
    {
        byte[] h = new byte[LockPipeProtocol.HeaderSize];
        if (!await ReadExactAsync(h, allowEof: true, ct).ConfigureAwait(false))
        {
            return null;
        }

        (LockMsg type, int length) = LockPipeProtocol.ParseHeader(h, Peer);
        byte[] payload = length == 0 ? Array.Empty<byte>() : new byte[length];
        if (length > 0)
        {
            // The header was read whole, so an end of stream inside the body always throws.
            await ReadExactAsync(payload, allowEof: false, ct).ConfigureAwait(false);
        }

        return (type, payload);
    }

    /// <summary>Tampon dolana kadar okur; <c>allowEof</c> iken hiç veri gelmeden kapanan akış için false döner,
    /// aksi hâlde yarıda kalan okuma hata verir.</summary>
    private async Task<bool> ReadExactAsync(byte[] buffer, bool allowEof, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int n = await _s.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // A clean close is recognised only at a frame boundary; a close partway through a
                // header also throws.
                if (allowEof && offset == 0)
                {
                    return false;
                }

                throw new InvalidDataException("kanal mesaj ortasında kapandı");
            }

            offset += n;
        }

        return true;
    }

    /// <summary>Eşzamanlı yazmalar çerçeveleri karıştırmasın diye yazma kilidi.</summary>
    private readonly SemaphoreSlim _write = new(1, 1);

    /// <summary>Bir çerçeve yazar; rol ve uzunluk gönderimden önce doğrulanır.</summary>
    public async Task WriteAsync(LockMsg type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // The same checks the reader applies run before sending, so this side never emits a frame
        // the peer would reject.
        if (!LockPipeProtocol.SentBy(type, _me) || !LockPipeProtocol.LengthOk(type, payload.Length))
        {
            throw new ArgumentException($"{_me} rolü {type} ({payload.Length} bayt) gönderemez");
        }

        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The header and body are written under one lock, so frames from concurrent writers
            // never interleave.
            await _s.WriteAsync(LockPipeProtocol.Header(type, payload.Length), ct).ConfigureAwait(false);
            if (payload.Length > 0)
            {
                await _s.WriteAsync(payload, ct).ConfigureAwait(false);
            }

            await _s.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>Akışı bir kez kapatır; kapatma sırasındaki G/Ç hataları yok sayılır.</summary>
    public async ValueTask DisposeAsync()
    {
        // The exchange lets concurrent or repeated dispose calls close the stream only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            await _s.DisposeAsync().ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Alttaki akış.</summary>
    private readonly Stream _s;

    /// <summary>Bu tarafın rolü.</summary>
    private readonly LockRole _me;
    private int _disposed;
}
