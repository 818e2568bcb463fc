/*
 * Connection quality levels, from Good at 0 to Lost at 3.
 */
namespace EvvoTix.Poc.Session;

    public enum QualityLevel
    {
        Good = 0,
        Fair = 1,
        Poor = 2,
        Lost = 3
    }
