/*
 * Lists the kinds of notice, each pinned to an explicit integer value from 0 to 12 so reordering
 * members cannot change a value.
 */
namespace KidsPCGuard.Core
{
    internal enum NoticeKind
    {
        Warning = 0,
        LimitReached = 1,
        PeriodEnded = 2,
        BreakStart = 3,
        BreakEnd = 4,
        StandUp = 5,
        IdleStart = 6,
        Resume = 7,
        DayRollover = 8,
        AppBlocked = 9,
        SiteBlocked = 10,
        ForbiddenStart = 11,
        ForbiddenEnd = 12,
    }
}
