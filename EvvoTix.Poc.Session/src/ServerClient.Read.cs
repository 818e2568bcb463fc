using System.IO;
using System.Text.Json;
using EvvoTix.Poc.Session.Ice;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Session;

/// <summary>The reader loop of <see cref="ServerClient"/>: the one task that reads the connection.</summary>
sealed partial class ServerClient
{
    /// <summary>
    /// Routes every frame: async events to their events, setup signals to their session's channel,
    /// pongs nowhere, and everything else to the inbox as a request reply. Any receipt refreshes
    /// the heartbeat's clock. When the stream ends, waiters are released and, unless this client
    /// was disposed, <see cref="Disconnected"/> tells why.
    /// </summary>
    async Task ReadLoop()
    {
        string reason = "Server bağlantıyı kapattı.";
        try
        {
            while (await _fs.ReadJsonAsync(_cts.Token).ConfigureAwait(false) is { } m)
            {
                Volatile.Write(ref _lastRxMs, Environment.TickCount64);
                switch (Json.Str(m, "type"))
                {
                    case "incoming":
                    case "closed":
                        Incoming?.Invoke(m);
                        break;
                    case "session-revoked":
                        SessionRevoked?.Invoke(m.TryGetProperty("sources", out var src) && src.ValueKind == JsonValueKind.Array
                            ? [.. src.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!)]
                            : []);
                        break;
                    case UpdatePush.OfferType:
                    case UpdatePush.CancelType:
                        UpdatePushed?.Invoke(m);
                        break;
                    case "signal":
                        // A signal for a session nobody set up, or a full channel, is dropped.
                        if (m.TryGetProperty("data", out var data) && IceSignal.FromWire(data) is { } s)
                            SignalChannel(Json.Str(m, "session"))?.Writer.TryWrite(s);
                        break;
                    case "pong":
                        break;
                    default:
                        _inbox.Writer.TryWrite(m);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException
            or InvalidDataException or JsonException or System.Security.Authentication.AuthenticationException)
        {
            reason = ex.Message;
        }
        finally
        {
            _inbox.Writer.TryComplete();
            foreach (var sid in _signals.Keys) EndSignals(sid);
        }
        if (!_cts.IsCancellationRequested) Disconnected?.Invoke(_deadReason ?? reason);
    }
}
