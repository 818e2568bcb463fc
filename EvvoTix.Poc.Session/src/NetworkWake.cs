/*
 * Lets waits end early when the network changes. A shared TaskCompletionSource is completed and
 * replaced on each address or availability event, and DelayAsync races its task against a timer.
 */
namespace EvvoTix.Poc.Session;

/// <summary>
/// Ağ değişimi olduğunda beklemeyi erken bitirir.
/// </summary>
public static class NetworkWake
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps woken waiters off the thread that raised the network
    /// event.
    /// </summary>
    private static TaskCompletionSource s_changed = NewTcs();
    private static int s_hooked;
    private static TaskCompletionSource NewTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static void Hook()
    {
        // The exchange makes only the first caller subscribe; later calls return at once.
        if (Interlocked.Exchange(ref s_hooked, 1) != 0) return;
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => Signal();
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, _) => Signal();
        }
        catch (Exception e) when (e is System.Net.NetworkInformation.NetworkInformationException
                                  or PlatformNotSupportedException or InvalidOperationException)
        { }
    }

    /// <summary>
    /// Swapping before completing means current waiters wake once, while later waiters get a fresh,
    /// uncompleted source.
    /// </summary>
    public static void Signal() => System.Threading.Interlocked.Exchange(
        ref s_changed, NewTcs()).TrySetResult();

    /// <returns>true = ağ değişimi sinyali geldi; false = süre doldu.</returns>
    public static async Task<bool> DelayAsync(TimeSpan max, CancellationToken ct)
    {
        Hook();
        // The source is captured before the timer starts, so a signal arriving after this read
        // still ends the wait.
        var tcs = Volatile.Read(ref s_changed).Task;
        var delay = Task.Delay(max, ct);
        if (await Task.WhenAny(delay, tcs).ConfigureAwait(false) == delay)
        {
            // Awaiting the finished delay again rethrows cancellation instead of reporting a
            // timeout.
            await delay.ConfigureAwait(false);
            return false;
        }
        // Ağ değişiminden sonra adreslerin oturması için kısa bekleme.
        await Task.Delay(TimeSpan.FromSeconds(1.5), ct).ConfigureAwait(false);
        return true;
    }
}
