using System.Diagnostics;

namespace EvvoTix.Poc.Session;

/// <summary>Monoton mikro saniye saati; yalnız aynı süreç içindeki farklar ve <see cref="ClockSync"/> için.</summary>
public static class Clock
{
    public static long NowUs() => (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));
}
