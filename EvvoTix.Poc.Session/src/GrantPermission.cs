/*
 * Two permission levels for a grant: View is zero and Control is one.
 */
namespace EvvoTix.Poc.Session;

public enum GrantPermission
{
    View = 0,
    Control = 1
}
