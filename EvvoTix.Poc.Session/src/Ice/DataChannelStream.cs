namespace EvvoTix.Poc.Session.Ice;

/// <summary>
/// Bir libdatachannel veri kanalı üzerinde bayt akışı. Yazılanlar en çok <see cref="MaxMessage"/>
/// baytlık ikili mesajlara bölünür; okunan mesajın sığmayan kısmı sonraki okumaya kalır.
/// Geri çağrılar libdatachannel'ın kendi iş parçacıklarından gelir.
/// </summary>
public sealed class DataChannelStream : Stream
{
    /// <summary>
    /// Writes are split into messages of at most 16 KiB. Reads try a 16 KiB buffer first.
    /// </summary>
    public const int MaxMessage = 16 * 1024;
    /// <summary>Gönderim tamponu bunu aşınca yazan taraf <see cref="LowWater"/>'a inmesini bekler.</summary>
    public const int HighWater = 1024 * 1024;
    /// <summary>
    /// Registered as the native low threshold in the constructor. Crossing it calls SignalLow,
    /// which wakes a waiting writer.
    /// </summary>
    public const int LowWater = 256 * 1024;

    /// <summary>
    /// Continuations run asynchronously, so awaiting code never runs on the libdatachannel callback
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts signals, not messages. Readers re-check the actual state after each wake.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    private readonly SemaphoreSlim _low = new(0);
    /// <summary>
    /// Serialises readers, because _rest and _restAt are shared state.
    /// </summary>
    private readonly SemaphoreSlim _reading = new(1, 1);
    /// <summary>
    /// Unread tail of the last received message. _restAt is the next byte to hand out.
    /// </summary>
    private byte[] _rest = [];
    private int _restAt;
    private volatile bool _closed;
    private int _disposed;

    internal DataChannelStream(int id)
    {
        Id = id;
        RtcNative.SetBufferedAmountLowThreshold(id, LowWater);
    }

    public int Id { get; }

    /// <summary>Kanal açılınca tamamlanır; açılmadan kapanırsa iptal olur.</summary>
    internal Task Opened => _opened.Task;

    internal void SignalOpen() => _opened.TrySetResult();

    /// <summary>
    /// Releases each semaphore once, so one waiting reader and one waiting writer wake and see
    /// _closed.
    /// </summary>
    internal void SignalClosed()
    {
        _closed = true;
        _opened.TrySetCanceled();
        _available.Release();
        _low.Release();
    }

    internal void SignalAvailable() => _available.Release();

    internal void SignalLow() => _low.Release();

    /// <summary>İlk veri gelince true, kanal veri gelmeden kapanırsa false.</summary>
    public async Task<bool> WaitForDataAsync(CancellationToken ct)
    {
        // Does not take _reading. It checks the buffered tail and the native amount, without
        // consuming anything.
        while (_restAt >= _rest.Length && RtcNative.GetAvailableAmount(Id) <= 0)
        {
            if (_closed) return false;
            await _available.WaitAsync(ct).ConfigureAwait(false);
        }
        return true;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // Returns 0 without waiting. Callers also read 0 as end of stream.
        if (buffer.Length == 0) return 0;
        await _reading.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (_restAt >= _rest.Length)
            {
                if (Receive() is { } message) { _rest = message; _restAt = 0; break; }
                // After close, 0 signals end of stream, but only once the buffered tail is used
                // up.
                if (_closed) return 0;
                await _available.WaitAsync(ct).ConfigureAwait(false);
            }
            // Example: a 16,384-byte message read into a 4,096-byte buffer takes four reads.
            int n = Math.Min(buffer.Length, _rest.Length - _restAt);
            _rest.AsMemory(_restAt, n).CopyTo(buffer);
            _restAt += n;
            return n;
        }
        finally { _reading.Release(); }
    }

    /// <summary>Bekleyen bir mesaj; yoksa null.</summary>
    private unsafe byte[]? Receive()
    {
        // size goes in as the buffer capacity and comes back as the message length.
        int size = MaxMessage;
        var buf = new byte[size];
        int r;
        fixed (byte* p = buf) r = RtcNative.ReceiveMessage(Id, p, &size);
        // A too-small result reports the needed size, and the receive is retried once at that
        // size.
        if (r == RtcNative.RTC_ERR_TOO_SMALL)
        {
            buf = new byte[size];
            fixed (byte* p = buf) r = RtcNative.ReceiveMessage(Id, p, &size);
        }
        if (r == RtcNative.RTC_ERR_NOT_AVAIL) return null;
        // Any other negative result marks the stream closed, so readers then return 0.
        if (r < 0) { _closed = true; return null; }
        return buf.AsSpan(0, size).ToArray();
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        while (buffer.Length > 0)
        {
            if (_closed) throw new IOException("veri kanalı kapalı");
            // Waits are capped at 200 ms, so the buffered amount is re-polled even if a low signal
            // is missed.
            while (RtcNative.GetBufferedAmount(Id) > HighWater && !_closed)
                await _low.WaitAsync(TimeSpan.FromMilliseconds(200), ct).ConfigureAwait(false);
            // Example: a 40 KiB write goes out as 16, 16 and 8 KiB messages.
            var chunk = buffer[..Math.Min(buffer.Length, MaxMessage)];
            if (Send(chunk.Span) < 0) throw new IOException("veri kanalına yazılamadı");
            buffer = buffer[chunk.Length..];
        }
    }

    private unsafe int Send(ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data) return RtcNative.SendMessage(Id, p, data.Length);
    }

    /// <summary>
    /// The synchronous overloads block the caller until the async operation completes.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override void Flush() { }
    public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The exchange makes the teardown run once, even if Dispose is called repeatedly or
        // concurrently.
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // The stream is unregistered before the channel is closed and deleted.
            IceLink.Forget(this);
            _closed = true;
            _available.Release();
            RtcNative.Close(Id);
            RtcNative.Delete(Id);
        }
        base.Dispose(disposing);
    }
}
