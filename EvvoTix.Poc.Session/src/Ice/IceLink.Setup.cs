using System.Runtime.InteropServices;

namespace EvvoTix.Poc.Session.Ice;

public sealed partial class IceLink
{
    /// <summary>
    /// Yeni bir WebRTC eşi. Denetleyen (viewer) taraf veri kanalını kendisi açar, bu da teklifi
    /// (offer) üretir; denetlenen taraf kanalı karşıdan bekler. Yerel SDP ve adaylar
    /// <paramref name="send"/> ile karşıya gider.
    /// </summary>
    public static unsafe IceLink Create(bool controlling, IceOptions options, Action<IceSignal> send)
    {
        if (!Available) throw new InvalidOperationException("datachannel yüklenemedi: " + RtcNative.LoadError);
        var servers = options.IceServers.Select(Utf8).ToArray();
        var list = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, servers.Length));
        int pc;
        try
        {
            for (int i = 0; i < servers.Length; i++) Marshal.WriteIntPtr(list, i * IntPtr.Size, servers[i]);
            var config = new RtcNative.Configuration { IceServers = list, IceServersCount = servers.Length };
            pc = RtcNative.CreatePeerConnection(&config);
        }
        finally
        {
            foreach (var s in servers) Marshal.FreeHGlobal(s);
            Marshal.FreeHGlobal(list);
        }
        if (pc < 0) throw new InvalidOperationException($"WebRTC eşi kurulamadı ({pc})");
        var link = new IceLink(pc, options, send);
        // Registered before any callback is set, so the first native event already finds the link.
        s_pcs[pc] = link;
        RtcNative.SetLocalDescriptionCallback(pc, &OnLocalDescription);
        RtcNative.SetLocalCandidateCallback(pc, &OnLocalCandidate);
        RtcNative.SetStateChangeCallback(pc, &OnStateChange);
        RtcNative.SetDataChannelCallback(pc, &OnDataChannel);
        if (controlling)
        {
            int dc = RtcNative.CreateDataChannel(pc, ChannelLabel);
            if (dc < 0)
            {
                _ = link.DisposeAsync();
                throw new InvalidOperationException($"veri kanalı açılamadı ({dc})");
            }
            link.Attach(dc);
        }
        return link;
    }

    /// <summary>Kanalı akışa bağlar; kanal açılınca <see cref="WaitOpenAsync"/> onu döner.</summary>
    private unsafe void Attach(int dataChannelId)
    {
        var s = new DataChannelStream(dataChannelId);
        s_dcs[dataChannelId] = s;
        RtcNative.SetOpenCallback(dataChannelId, &OnOpen);
        RtcNative.SetClosedCallback(dataChannelId, &OnClosed);
        RtcNative.SetErrorCallback(dataChannelId, &OnError);
        RtcNative.SetAvailableCallback(dataChannelId, &OnAvailable);
        RtcNative.SetBufferedAmountLowCallback(dataChannelId, &OnBufferedLow);
        // A channel announced by the peer is already open, so its open callback may never come.
        if (RtcNative.IsOpen(dataChannelId)) s.SignalOpen();
        s.Opened.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully) _channel.TrySetResult(s);
            else _failed.TrySetResult();
        }, TaskScheduler.Default);
    }
}
