/*
 * Declares P/Invoke bindings to libdatachannel's C API through source-generated LibraryImport
 * stubs, with enums and a configuration struct whose layouts mirror the native ones. Peer
 * connections and data channels are referred to by the integer ids the library returns, and an int
 * result below zero is one of the RTC_ERR codes. Callbacks are passed as unmanaged Cdecl function
 * pointers, so each target must be a static [UnmanagedCallersOnly] method; IceLink holds those
 * targets for peers and channels and finds its objects by id. Strings go in as zero-terminated
 * UTF-8 and come back out through Str.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvvoTix.Poc.Session.Ice;

/// <summary>
/// The libdatachannel C API: one WebRTC peer over our own SDP/ICE signalling,
/// with one data channel in it.
/// </summary>
internal static partial class RtcNative
{
    /// <summary>
    /// This is the bare library name; when resolving it the .NET loader tries platform forms such
    /// as datachannel.dll or libdatachannel.so.
    /// </summary>
    private const string Lib = "datachannel";

    // ---- module state ---------------------------------------------------------

    private static int s_state;
    /// <summary>
    /// This is the text that LoadError returns; it is null while nothing is stored.
    /// </summary>
    private static string? s_error;

    /// <summary>
    /// Receives libdatachannel's log messages (see <see cref="OnLog"/>).
    /// </summary>
    public static Action<string>? Log;

    // ---- error codes & state enums ------------------------------------------

    public const int RTC_ERR_SUCCESS = 0;
    /// <summary>
    /// IceLink treats any result below zero as failure; for example, SetRemoteDescription rejecting
    /// an SDP completes its fatal signal.
    /// </summary>
    public const int RTC_ERR_INVALID = -1;
    public const int RTC_ERR_FAILURE = -2;
    /// <summary>
    /// ReceiveMessage returns this when no message is waiting.
    /// </summary>
    public const int RTC_ERR_NOT_AVAIL = -3;
    /// <summary>
    /// ReceiveMessage returns this when the caller's buffer is shorter than the message.
    /// </summary>
    public const int RTC_ERR_TOO_SMALL = -4;

    /// <summary>
    /// Values 0 to 6 match the native log levels; the level passed to InitLogger sets how verbose
    /// the library's output is.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5,
        Verbose = 6
    }

    /// <summary>
    /// Implicit values 0 to 6 follow declaration order, which must match the native ICE state
    /// numbers, so reordering members changes their meaning.
    /// </summary>
    public enum IceState
    {
        New,
        Checking,
        Connected,
        Completed,
        Failed,
        Disconnected,
        Closed
    }

    /// <summary>
    /// PeerConnection state.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Declaration order gives the values 0 to 5 and must match the native peer state numbers,
        /// because IceLink's OnStateChange receives this enum straight from native code and treats
        /// Disconnected, Failed and Closed as fatal.
        /// </summary>
        New,
        Connecting,
        Connected,
        Disconnected,
        Failed,
        Closed
    }

    /// <summary>
    /// Field order and sizes must match the native configuration struct that CreatePeerConnection
    /// reads through a pointer; adding, moving or resizing a field shifts every later one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        /// <summary>
        /// Array of pointers to the ICE servers' UTF-8 strings.
        /// </summary>
        public nint IceServers;

        /// <summary>
        /// This is the entry count for the IceServers pointer array; if the two disagree, native
        /// code reads past the array.
        /// </summary>
        public int IceServersCount;
        public nint ProxyServer;
        public nint BindAddress;
        public int CertificateType;
        public int IceTransportPolicy;
        /// <summary>
        /// U1 makes each flag one byte, the size of a native C bool.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool EnableIceTcp;
        [MarshalAs(UnmanagedType.U1)]
        public bool EnableIceUdpMux;
        [MarshalAs(UnmanagedType.U1)]
        public bool DisableAutoNegotiation;
        [MarshalAs(UnmanagedType.U1)]
        public bool ForceMediaTransport;
        /// <summary>
        /// This is the local port range for ICE; ushort matches the native 16-bit port fields.
        /// </summary>
        public ushort PortRangeBegin;
        public ushort PortRangeEnd;
        public int Mtu;
        public int MaxMessageSize;
    }

    /// <summary>
    /// Sets the native log level and a Cdecl callback; OnLog below has the matching LogLevel and
    /// byte* signature.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcInitLogger")]
    public static unsafe partial void InitLogger(LogLevel level,
        delegate* unmanaged[Cdecl]<LogLevel, byte*, void> cb);

    /// <summary>
    /// Lets the library set up its global resources before the first peer connection instead of
    /// during it.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcPreload")]
    public static partial void Preload();

    /// <summary>
    /// Returns a positive peer id or a negative error; IceLink keeps this id as the key for its
    /// callback lookups.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcCreatePeerConnection")]
    public static unsafe partial int CreatePeerConnection(Configuration* config);

    /// <summary>
    /// Close ends the connection and Delete then frees the id; IceLink's DisposeAsync runs both, in
    /// that order, on a pool thread because they can block.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcClosePeerConnection")]
    public static partial int ClosePeerConnection(int pc);

    [LibraryImport(Lib, EntryPoint = "rtcDeletePeerConnection")]
    public static partial int DeletePeerConnection(int pc);

    /// <summary>
    /// Each setter registers a static Cdecl function pointer for one peer id; libdatachannel calls
    /// it on its own threads, so the target must swallow exceptions, as IceLink's handlers do.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcSetLocalDescriptionCallback")]
    public static unsafe partial int SetLocalDescriptionCallback(int pc,
        delegate* unmanaged[Cdecl]<int, byte*, byte*, void*, void> cb);

    [LibraryImport(Lib, EntryPoint = "rtcSetLocalCandidateCallback")]
    public static unsafe partial int SetLocalCandidateCallback(int pc,
        delegate* unmanaged[Cdecl]<int, byte*, byte*, void*, void> cb);

    [LibraryImport(Lib, EntryPoint = "rtcSetStateChangeCallback")]
    public static unsafe partial int SetStateChangeCallback(int pc,
        delegate* unmanaged[Cdecl]<int, State, void*, void> cb);

    /// <summary>
    /// Fires for channels that the remote side opens; IceLink closes and deletes any channel beyond
    /// the first.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcSetDataChannelCallback")]
    public static unsafe partial int SetDataChannelCallback(int pc,
        delegate* unmanaged[Cdecl]<int, int, void*, void> cb);

    /// <summary>
    /// Writes the local and remote candidate strings into caller buffers of the given sizes;
    /// IceLink passes 256 bytes for each and treats a negative result as no pair.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcGetSelectedCandidatePair")]
    public static unsafe partial int GetSelectedCandidatePair(int pc, byte* local, int localSize,
        byte* remote, int remoteSize);

    // ---- DataChannel bindings -----------------------------------------------

    [LibraryImport(Lib, EntryPoint = "rtcSetOpenCallback")]
    public static unsafe partial int SetOpenCallback(int id, delegate* unmanaged[Cdecl]<int, void*, void> cb);

    /// <summary>
    /// Data-channel callbacks receive the channel id, not the peer id, and IceLink looks them up in
    /// its channel table.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcSetClosedCallback")]
    public static unsafe partial int SetClosedCallback(int id, delegate* unmanaged[Cdecl]<int, void*, void> cb);

    [LibraryImport(Lib, EntryPoint = "rtcSetErrorCallback")]
    public static unsafe partial int SetErrorCallback(int id, delegate* unmanaged[Cdecl]<int, byte*, void*, void> cb);

    [LibraryImport(Lib, EntryPoint = "rtcSetAvailableCallback")]
    public static unsafe partial int SetAvailableCallback(int id, delegate* unmanaged[Cdecl]<int, void*, void> cb);

    [LibraryImport(Lib, EntryPoint = "rtcSetBufferedAmountLowCallback")]
    public static unsafe partial int SetBufferedAmountLowCallback(int id,
        delegate* unmanaged[Cdecl]<int, void*, void> cb);

    /// <summary>
    /// The BufferedAmountLow callback fires when the queued outgoing bytes fall to this threshold.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcSetBufferedAmountLowThreshold")]
    public static partial int SetBufferedAmountLowThreshold(int id, int amount);

    /// <summary>
    /// Returns the bytes queued for sending on the channel but not yet sent, or a negative error.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcGetBufferedAmount")]
    public static partial int GetBufferedAmount(int id);

    /// <summary>
    /// A size of zero or more sends the data as a binary message; a negative size makes the library
    /// read the data as a zero-terminated string.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcSendMessage")]
    public static unsafe partial int SendMessage(int id, byte* data, int size);

    /// <summary>
    /// The size argument goes in as the buffer capacity and comes back as the message length; the
    /// call returns RTC_ERR_NOT_AVAIL when no message is waiting and RTC_ERR_TOO_SMALL when the
    /// buffer is too short.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcReceiveMessage")]
    public static unsafe partial int ReceiveMessage(int id, byte* buffer, int* size);

    /// <summary>
    /// Returns the bytes of received data still waiting to be read with ReceiveMessage.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcGetAvailableAmount")]
    public static partial int GetAvailableAmount(int id);

    /// <summary>
    /// Close and Delete act on a channel id; IceLink calls both for an unwanted second channel, and
    /// calls Delete alone when the channel's peer is already gone.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcClose")]
    public static partial int Close(int id);

    [LibraryImport(Lib, EntryPoint = "rtcDelete")]
    public static partial int Delete(int id);

    // ---- calls taking strings (UTF-8) ---------------------------------------

    /// <summary>
    /// <c>rtcSetRemoteDescription</c>; <c>sdp</c> / <c>type</c> are passed as UTF-8 with a terminating zero.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcSetRemoteDescription", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int SetRemoteDescription(int pc, string sdp, string type);

    /// <summary>
    /// The source generator makes a zero-terminated UTF-8 copy of each string for the call, and a
    /// null mid goes as a null pointer; IceLink drops candidates longer than 512 characters before
    /// calling this.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcAddRemoteCandidate", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int AddRemoteCandidate(int pc, string cand, string? mid);

    /// <summary>
    /// Opens a channel locally with the given label and returns its id or a negative error.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcCreateDataChannel", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int CreateDataChannel(int pc, string label);

    /// <summary>
    /// U1 reads the native one-byte bool result.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rtcIsOpen")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool IsOpen(int id);

    // ---- marshalling helpers -------------------------------------------------

    /// <summary>
    /// '\0'-terminated UTF-8 string → null if the pointer is <c>null</c>.
    /// </summary>
    public static unsafe string? Str(byte* p)
        => p == null ? null : Marshal.PtrToStringUTF8((nint)p);

    public static string? LoadError => s_error;

    /// <summary>
    /// Being Cdecl and [UnmanagedCallersOnly] lets its address serve as the function pointer
    /// InitLogger expects; it runs on libdatachannel threads.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnLog(LogLevel level, byte* message)
    {
        try
        {
            // Formats the entry as the level name, a colon and the text, e.g. Warning with "ICE
            // failed" gives "Warning: ICE failed"; a null message gives "Warning: ", and nothing
            // happens while Log is null.
            Log?.Invoke($"{level}: {Str(message)}");
        }
        catch
        {
            // callback from libdatachannel's thread — never let an exception unwind into native code
        }
    }
}
