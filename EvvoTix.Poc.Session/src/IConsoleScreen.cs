/*
 * Contract for a screen that attaches to a video sink with frame ids and a kbps rate, and exposes
 * input.
 */
using System.Runtime.ExceptionServices;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

    public interface IConsoleScreen
    {
        bool Ready { get; }

        (int W, int H) Size { get; }

        Task<bool> AttachAsync(IVideoSink target, FrameIds? ids, uint kbps);

        Task DetachAsync();

        IInputSink? Input { get; }
    }
