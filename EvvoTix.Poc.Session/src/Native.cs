/*
 * Binds the rdpoc native library for screen capture, encoding and viewing, and wraps its
 * size-query calls. A capture handle from CaptureCreate feeds EncoderCreate, and each created
 * handle has a matching destroy call. The static constructor points the import resolver at the
 * application folder, so EnsureLoaded or CheckVersion should run before other calls. Native calls
 * return the RD_ status codes. LastError and Outputs call once to learn a size, then again with a
 * buffer.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Filled by EncoderGetInfo; sequential struct layout is the C# default, so field order is the
/// native layout and must not change.
/// </summary>
public struct EncoderInfo
{
    public uint StructSize;
    public uint Hardware;
    public uint GpuInput;
    public uint AsyncMft;
    public uint Width;
    public uint Height;
    public uint LowLatencySet; // düşük gecikme ayarı kabul edildi mi
    public uint CbrSet;        // CBR kabul edildi mi
    public unsafe fixed byte Name[128];

    public unsafe string NameText()
    {
        fixed (byte* bytes = Name)
        {
            // Scanning stops at the first zero byte or at 128 bytes, so an unterminated name still
            // decodes all 128 bytes.
            var length = 0;
            while (length < 128 && bytes[length] != 0) length++;
            return Encoding.UTF8.GetString(bytes, length);
        }
    }
}

/// <summary>P/Invoke'lar LibraryImport kaynak üreticisiyle yazıldı.</summary>
public static partial class Native
{
    [LibraryImport(Lib, EntryPoint = "rd_debug_live_objects")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial long DebugLiveObjects();

    [LibraryImport(Lib, EntryPoint = "rd_get_api_version")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int GetApiVersion(out uint major, out uint minor);

    /// <summary>
    /// Private: callers go through LastError, which handles the two-call size protocol.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rd_get_last_error")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe partial int GetLastErrorRaw(byte* buffer, nuint capacity, out nuint needed);

    [LibraryImport(Lib, EntryPoint = "rd_enum_outputs")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static unsafe partial int EnumOutputs(OutputInfo* items, uint capacity, out uint count);

    [LibraryImport(Lib, EntryPoint = "rd_capture_create")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int CaptureCreate(in CaptureOptions options, out nint capture);

    [LibraryImport(Lib, EntryPoint = "rd_capture_get_info")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int CaptureGetInfo(nint capture, ref CaptureInfo info);

    [LibraryImport(Lib, EntryPoint = "rd_capture_next")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int CaptureNext(nint capture, uint timeoutMs, ref FrameInfo info);

    [LibraryImport(Lib, EntryPoint = "rd_capture_recreate")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int CaptureRecreate(nint capture);

    /// <summary>
    /// Flags are bit values such as PipeNoCpuWait and PipeCursor, so they can be combined with
    /// bitwise OR.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "rd_capture_set_pipeline")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int CaptureSetPipeline(nint capture, uint flags);

    [LibraryImport(Lib, EntryPoint = "rd_capture_destroy")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial void CaptureDestroy(nint capture);

    [LibraryImport(Lib, EntryPoint = "rd_encoder_create")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int EncoderCreate(nint capture, in EncoderOptions options, out nint encoder);

    [LibraryImport(Lib, EntryPoint = "rd_encoder_get_info")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int EncoderGetInfo(nint encoder, ref EncoderInfo info);

    [LibraryImport(Lib, EntryPoint = "rd_encoder_encode")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int EncoderEncode(nint encoder, ulong timestampUs, uint forceKeyframe);

    [LibraryImport(Lib, EntryPoint = "rd_encoder_get_output")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static unsafe partial int EncoderGetOutput(nint encoder, byte* buffer, uint capacity, ref EncodedFrame frame);

    [LibraryImport(Lib, EntryPoint = "rd_encoder_destroy")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial void EncoderDestroy(nint encoder);

    [LibraryImport(Lib, EntryPoint = "rd_viewer_start")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int ViewerStart(in ViewerOptions options, out nint viewer);

    [LibraryImport(Lib, EntryPoint = "rd_viewer_submit")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static unsafe partial int ViewerSubmit(nint viewer, byte* data, uint size, ulong frameId, uint keyframe);

    [LibraryImport(Lib, EntryPoint = "rd_viewer_resize")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int ViewerResize(nint viewer, uint width, uint height);

    [LibraryImport(Lib, EntryPoint = "rd_viewer_get_stats")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial int ViewerGetStats(nint viewer, ref ViewerStats stats);

    [LibraryImport(Lib, EntryPoint = "rd_viewer_take_presented")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static unsafe partial int ViewerTakePresented(nint viewer, PresentedFrame* items, uint capacity, out uint count);

    [LibraryImport(Lib, EntryPoint = "rd_viewer_stop")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    public static partial void ViewerStop(nint viewer);

    /// <summary>
    /// 4 and 32 are separate single bits, so the pipeline flags do not overlap.
    /// </summary>
    public const uint PipeNoCpuWait = 4;
    public const uint PipeCursor = 32;
    public const string Lib = "rdpoc";
    public const uint RequiredMinor = 4;
    /// <summary>
    /// Zero is success and every error code is negative, so callers compare against RD_OK rather
    /// than testing the sign.
    /// </summary>
    public const int RD_OK = 0;
    public const int RD_E_INVALID_ARG = -1;
    public const int RD_E_UNSUPPORTED = -2;
    public const int RD_E_ACCESS_LOST = -3;
    public const int RD_E_ACCESS_DENIED = -4;
    public const int RD_E_BUFFER_TOO_SMALL = -5;
    public const int RD_E_TIMEOUT = -6;
    public const int RD_E_DEVICE = -7;

    // DLL uygulamanın kendi klasöründen yüklenir.
    static Native() => NativeLibrary.SetDllImportResolver(
        typeof(Native).Assembly, (name, _, _) =>
            name == Lib
                ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, Lib + ".dll"))
                : IntPtr.Zero);

    /// <summary>
    /// RunClassConstructor runs the static constructor at most once, registering the resolver
    /// before the first native call.
    /// </summary>
    public static void EnsureLoaded() =>
        RuntimeHelpers.RunClassConstructor(typeof(Native).TypeHandle);

    /// <summary>Eksik ya da eski DLL'i çağrı anında çökme yerine burada
    /// bildirir; null = uyumlu.</summary>
    public static string? CheckVersion()
    {
        try
        {
            EnsureLoaded(); // resolver'ı tetikle
            // Only major version 0 is accepted: 0.3 is rejected as too old, 0.4 or 0.9 passes, and
            // 1.0 is rejected because the major differs.
            if (GetApiVersion(out var major, out var minor) != RD_OK
                || major != 0 || minor < RequiredMinor)
                return $"rdpoc.dll sürümü uyumsuz ({major}.{minor}); en az 0.{RequiredMinor} gerekir.";
            return null;
        }
        catch (DllNotFoundException)
        {
            // Raised when the resolver cannot load rdpoc.dll from the application folder.
            return "rdpoc.dll bulunamadı (uygulama klasöründe olmalı).";
        }
        catch (Exception e) when (e is EntryPointNotFoundException or BadImageFormatException)
        {
            // Sürüm girişi olmayan eski ya da başka mimariye ait DLL.
            return $"rdpoc.dll sürümü uyumsuz; en az 0.{RequiredMinor} gerekir.";
        }
    }

    /// <summary>rd_get_last_error: önce boyut sorulur, sonra aynı boyutta
    /// tampona okunur.</summary>
    public static unsafe string LastError()
    {
        // A null buffer with zero capacity only reports the needed size, which includes the
        // terminating zero byte.
        GetLastErrorRaw(null, 0, out var needed);
        if (needed == 0) return "";
        byte* buffer = stackalloc byte[(int)needed];
        // If needed is 6, the native side writes five text bytes plus a zero, and five bytes are
        // decoded.
        return GetLastErrorRaw(buffer, needed, out _) == RD_OK
            ? Encoding.UTF8.GetString(buffer, (int)needed - 1) // sonlandırıcı boyuta dahil
            : "";
    }

    public static unsafe List<OutputInfo> Outputs()
    {
        // The first call only reports how many outputs exist.
        EnumOutputs(null, 0, out var count);
        var buffer = new OutputInfo[count];
        // Every element carries its own size before being handed to the native side.
        for (var i = 0; i < count; i++) buffer[i].StructSize = (uint)sizeof(OutputInfo);
        // Skipped when count is zero; the second call may report a different count through the
        // same variable.
        if (count > 0) fixed (OutputInfo* p = buffer) EnumOutputs(p, count, out count);
        // Take trims the list when the second call reported fewer outputs than the array holds.
        return buffer.Take((int)count).ToList();
    }
}
