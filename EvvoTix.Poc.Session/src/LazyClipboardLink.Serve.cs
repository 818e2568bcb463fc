namespace EvvoTix.Poc.Session;

// Tembel panonun aktarım yarısı: taşıyan taraf çekimi `clip1` ile karşılar,
// takılan taraf çekimi gönderip teslimatı bekler.
public sealed partial class LazyClipboardLink
{
    /// <summary>Taşıyan taraf: son anonsun içeriğini hazırlar ve gönderir; veremezse "fetchfail".</summary>
    async Task ServeAsync(int id, bool files)
    {
        Func<bool, CancellationToken, Task<ClipboardSync.Offer?>>? resolve;
        CancellationTokenSource? cts = null;
        lock (_gate)
        {
            if (_disposed) return;
            // Only the latest announcement is served; a fetch for an older one, or for a blocked
            // notice, has nothing behind it.
            resolve = id == _offerId ? _resolve : null;
            if (resolve is not null)
            {
                try { _serveCts?.Cancel(); } catch (ObjectDisposedException) { }
                _serveCts = cts = new CancellationTokenSource();
            }
        }
        if (resolve is null || cts is null)
        {
            await TrySendAsync(LazyClipboardProtocol.FetchFailed(id, "pano değişti")).ConfigureAwait(false);
            return;
        }
        int transfer = Interlocked.Increment(ref s_transfer);
        Serving?.Invoke(true);
        string? failed = null;
        try
        {
            var offer = await resolve(files, cts.Token).ConfigureAwait(false);
            if (offer is null || offer.IsEmpty) failed = "pano boş";
            else if (!await _ch.SendClipboardAsync(offer, ServeProgress, cts.Token).ConfigureAwait(false))
                failed = "aktarım durduruldu";
            _log?.Event("clipboard.served", ("id", id), ("transfer", transfer), ("session", Tag),
                ("files", files), ("ok", failed is null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or OperationCanceledException)
        {
            failed = ex.Message;
        }
        finally
        {
            lock (_gate) if (_serveCts == cts) _serveCts = null;
            cts.Dispose();
            Serving?.Invoke(false);
        }
        if (failed is not null) await TrySendAsync(LazyClipboardProtocol.FetchFailed(id, failed)).ConfigureAwait(false);
    }

    async Task<bool> TrySendAsync(byte[] json)
    {
        try { return await _ch.TrySendLazyAsync(json).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        { return false; }
    }

    /// <summary>Takılan taraf: bir çekim sürer; teslimat, ret ya da <see cref="IdleTimeout"/>
    /// boyunca ilerleme gelmemesi onu bitirir.</summary>
    async Task<ClipboardDelivery?> FetchAsync(int id, bool files)
    {
        await _fetchOne.WaitAsync().ConfigureAwait(false);
        try
        {
            var p = new TaskCompletionSource<ClipboardDelivery?>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                if (_disposed) return null;
                _pending = p; _pendingId = id; _lastProgress = DateTime.UtcNow;
            }
            _log?.Event("clipboard.fetch", ("id", id), ("session", Tag), ("files", files));
            if (!await TrySendAsync(LazyClipboardProtocol.Fetch(id, files)).ConfigureAwait(false))
                Fail("çekim gönderilemedi");
            while (!p.Task.IsCompleted)
            {
                TimeSpan left;
                lock (_gate) left = IdleTimeout - (DateTime.UtcNow - _lastProgress);
                if (left <= TimeSpan.Zero) { Fail("zaman aşımı"); break; }
                await Task.WhenAny(p.Task, Task.Delay(left)).ConfigureAwait(false);
            }
            return await p.Task.ConfigureAwait(false);
        }
        finally { _fetchOne.Release(); }
    }

    public sealed partial class RemoteOffer
    {
        /// <summary>
        /// İçeriği ister ve gelene kadar bekler (pano yapıştırması eşzamanlıdır). Tam çekim
        /// satır içi biçimleri de taşır; aynı anda gelen istekler tek çekimi paylaşır, başarısız
        /// çekim bir sonraki istekte yeniden denenir.
        /// </summary>
        public ClipboardDelivery? Get(bool files)
        {
            Task<ClipboardDelivery?> t;
            lock (_gate)
            {
                if (_all is not null) return _all;
                if (!files && _inline is not null) return _inline;
                t = files ? (_allTask ??= _link.FetchAsync(Id, true)) : (_inlineTask ??= _link.FetchAsync(Id, false));
            }
            var d = t.GetAwaiter().GetResult();
            lock (_gate)
            {
                if (d is null) { if (files) _allTask = null; else _inlineTask = null; }
                else if (files) _all = d;
                else _inline = d;
            }
            return d;
        }
    }
}
