using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Measures this process's CPU and GPU use — the measurement that settles whether
/// the codec belongs in this process or needs the kernel.
///
/// CPU is the process's own time and is always available. GPU comes from the
/// Windows "GPU Engine" performance counters, one series per engine per process,
/// read through PDH directly — no PowerShell, no subprocess. Where those counters
/// do not exist (a runner may not expose them), GPU reads as unavailable rather
/// than as zero, so a report can tell "idle" from "unmeasurable".
/// </summary>
public sealed partial class ResourceMeter : IDisposable
{
    private nint _query;
    private nint _counter;
    private readonly bool _gpuOk;
    private TimeSpan _lastCpu = Process.GetCurrentProcess().TotalProcessorTime;
    private long _lastTicks = Stopwatch.GetTimestamp();

    public ResourceMeter()
    {
        try
        {
            int pid = Environment.ProcessId;
            if (PdhOpenQueryW(null, 0, out _query) == 0 &&
                PdhAddEnglishCounterW(_query, $@"\GPU Engine(pid_{pid}_*)\Utilization Percentage",
                                      0, out _counter) == 0)
            {
                // Counters that sample a rate need two observations before a value
                // exists; take the first now so the next read is meaningful.
                PdhCollectQueryData(_query);
                _gpuOk = true;
            }
        }
        catch (DllNotFoundException) { _gpuOk = false; }
        catch (EntryPointNotFoundException) { _gpuOk = false; }
    }

    public Sample Read()
    {
        var cpu = Process.GetCurrentProcess().TotalProcessorTime;
        long now = Stopwatch.GetTimestamp();
        double wallMs = Stopwatch.GetElapsedTime(_lastTicks, now).TotalMilliseconds;
        // Total processor time is summed over every core, so it is divided by the core count to
        // give a share of the whole machine: 400 ms of CPU in 1000 ms on 8 cores reads as 5
        // percent. A zero interval yields 0 rather than dividing by zero.
        double cpuPercent = wallMs > 0 ? (cpu - _lastCpu).TotalMilliseconds / wallMs / Environment.ProcessorCount * 100 : 0;
        _lastCpu = cpu; _lastTicks = now;

        // -1 marks a GPU engine as unmeasured; it stays -1 when the counter never opened or this
        // collection fails.
        double g3 = -1, ge = -1, gd = -1, gc = -1;
        if (_gpuOk && PdhCollectQueryData(_query) == 0)
            ReadGpu(out g3, out ge, out gd, out gc);

        return new Sample(cpuPercent, g3, ge, gd, gc);
    }

    private unsafe void ReadGpu(out double g3, out double ge, out double gd, out double gc)
    {
        // Once collection succeeds, each engine starts at zero and sums every instance of its
        // type, so a process with no matching instances reads as idle, not unavailable.
        g3 = ge = gd = gc = 0;
        uint size = 0, count = 0;
        // The first call passes no buffer and only asks for the size; any result other than
        // PDH_MORE_DATA means there is nothing to read, leaving every engine at zero.
        if (PdhGetFormattedCounterArrayW(_counter, PDH_FMT_DOUBLE, ref size, ref count, 0) !=
            unchecked((int)0x800007D2)) // PDH_MORE_DATA
            return;

        nint buf = Marshal.AllocHGlobal((int)size);
        try
        {
            // The second call fills the buffer sized by the first; on failure the totals stay at
            // zero and the finally block still frees the buffer.
            if (PdhGetFormattedCounterArrayW(_counter, PDH_FMT_DOUBLE, ref size, ref count, buf) != 0)
                return;
            var items = (PdhItem*)buf;
            // One process may have several instances of the same engine type, one per adapter or
            // engine index, so values are added rather than assigned.
            for (int i = 0; i < count; i++)
            {
                string name = Marshal.PtrToStringUni(items[i].Name) ?? "";
                double v = items[i].Value.Double;
                // Instance names end with the engine type, e.g. ..._engtype_3D.
                if (name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) g3 += v;
                else if (name.Contains("engtype_VideoEncode", StringComparison.OrdinalIgnoreCase)) ge += v;
                else if (name.Contains("engtype_VideoDecode", StringComparison.OrdinalIgnoreCase)) gd += v;
                else if (name.Contains("engtype_Copy", StringComparison.OrdinalIgnoreCase)) gc += v;
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public void Dispose()
    {
        // Only the query is closed; the counter handle belongs to it. Zeroing the field makes a
        // second Dispose do nothing.
        if (_query != 0) PdhCloseQuery(_query);
        _query = 0;
    }

    /// <summary>
    /// CPU is this process's share of the machine. GPU values are -1 when no GPU
    /// counter exists, so "unavailable" is never read as "idle".
    /// </summary>
    public sealed record Sample(
        double CpuPercent,
        double Gpu3D,
        double GpuEncode,
        double GpuDecode,
        double GpuCopy);

    // --- PDH ---------------------------------------------------------------
    // The PDH string parameters are UTF-16, so the string-taking imports marshal
    // them explicitly as UTF-16.
    [DllImport("pdh.dll", ExactSpelling = true)] private static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", ExactSpelling = true)] private static extern int PdhCloseQuery(nint query);
    const uint PDH_FMT_DOUBLE = 0x00000200;

    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int PdhOpenQueryW(string? source, nint user, out nint query);

    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);

    [LibraryImport("pdh.dll")]
    private static partial int PdhGetFormattedCounterArrayW(
        nint counter, uint format, ref uint size, ref uint count, nint items);

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhItem
    {
        public nint Name;
        public PdhValue Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhValue
    {
        /// <summary>
        /// The padding keeps Double at offset 8 so the struct matches the native layout of the
        /// formatted counter value.
        /// </summary>
        public uint CStatus;
        public uint Pad;
        public double Double;
    }
}
