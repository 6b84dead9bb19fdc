/*
 * Lists why timing can be paused, with None as 0 so a default-initialized value means no reason;
 * values run explicitly from 0 to 10.
 */
namespace KidsPCGuard.Core
{
    public enum PauseReason
    {
        None = 0,
        NotInitialized = 1,
        DisabledToday = 2,
        OutsidePeriod = 3,
        Forbidden = 4,
        Released = 5,
        Idle = 6,
        Whitelisted = 7,
        LimitReached = 8,
        InBreak = 9,
        ManuallyPaused = 10,
    }
}
