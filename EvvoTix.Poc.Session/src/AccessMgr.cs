/*
 * Access roles, combinable permission flags (All is the five single bits together) and the sink
 * that applies input events.
 */
namespace EvvoTix.Poc.Session;

public enum AccessRole
{
    Slave = 0,
    Limited = 1,
    Full = 2,
}

[Flags]
public enum AccessPerm
{
    None    = 0,
    See     = 1 << 0,
    View    = 1 << 1,
    Control = 1 << 2,
    Login   = 1 << 3,
    Files   = 1 << 4,
    All     = See | View | Control | Login | Files,
}

public interface IInputSink
{
    void Apply(InputEvent e);
}
