// STAND-IN (stubs/mono): for the installer's net48 build under Mono only. Members of newer .NET
// that the linked library sources call and that neither net48, Mono nor the Polyfill packages
// have, under the names the sources use (C# 14 extension members), plus IceLink: the installer
// has no peer-to-peer transport (libdatachannel is not loaded under Mono), so it never offers ice1.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvvoTix.Poc.Session
{
    internal static class MonoCompat
    {
        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(ValueTask)
        {
            public static ValueTask<T> FromResult<T>(T result) => new(result);
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var h = new HMACSHA256(key);
                return h.ComputeHash(source);
            }
        }

        // The option numbers of .NET's SocketOptionName (TCP_KEEPIDLE, TCP_KEEPINTVL, TCP_KEEPCNT).
        extension(SocketOptionName)
        {
            public static SocketOptionName TcpKeepAliveTime => (SocketOptionName)3;
            public static SocketOptionName TcpKeepAliveInterval => (SocketOptionName)17;
            public static SocketOptionName TcpKeepAliveRetryCount => (SocketOptionName)16;
        }
    }

    /// <summary>Microsoft.Bcl.Cryptography's loader calls crypt32.dll, which Mono lacks.</summary>
    internal static class X509CertificateLoader
    {
        public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
    }
}

namespace EvvoTix.Poc.Session.Ice
{
    internal static class IceLink
    {
        public static bool Available => false;
    }
}
