namespace EvvoTix.Poc.Session.Ice;

internal static partial class RtcNative
{
    /// <summary>
    /// libdatachannel yüklenebiliyor mu. İlk çağrı kütüphaneyi yükler ve günlüğünü <see cref="Log"/>'a
    /// bağlar; sonuç süreç boyunca saklanır, neden <see cref="LoadError"/>'da.
    /// </summary>
    public static unsafe bool Available
    {
        get
        {
            if (Volatile.Read(ref s_state) == 0)
            {
                try
                {
                    InitLogger(LogLevel.Warning, &OnLog);
                    Preload();
                    s_state = 1;
                }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    s_error = e.Message;
                    s_state = -1;
                }
            }
            return s_state > 0;
        }
    }
}
