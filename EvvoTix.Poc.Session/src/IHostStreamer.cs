/*
 * A disposable streamer contract: call Start, then read Error if it is set.
 */
using System.Text.Json;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;
    public interface IHostStreamer : IDisposable
    {
        void Start();

        string? Error {get;}
    }
