/*
 * Enumerates the firearm events the code can refer to; All returns every value as a new array on
 * each access, ordered by underlying value.
 */
using System;
using System.Linq;

namespace Cyneno.SideloaderMint.Model;

internal static class GunEvent
{
    /// <summary>
    /// Values are numbered implicitly from 0 in declaration order, so inserting or reordering
    /// members shifts every later number.
    /// </summary>
    public enum Value
    {
        Shot,
        ShotSuppressed,
        ShotLowPressure,
        BoltRelease,
        BoltSlideBack,
        BoltSlideBackHeld,
        BoltSlideBackLocked,
        BoltSlideForward,
        BoltSlideForwardHeld,
        BreachOpen,
        BreachClose,
        BeltBulletSet,
        CatchOnSear,
        ChamberManual,
        FireSelector,
        HammerHit,
        HandleBack,
        HandleBackEmpty,
        HandleForward,
        HandleForwardEmpty,
        HandleUp,
        HandleDown,
        HandleGrab,
        MagazineIn,
        MagazineOut,
        MagazineInsertRound,
        MagazineEjectRound,
        Prefire,
        Safety,
        TriggerReset,
        TopCoverRelease,
        TopCoverUp,
        TopCoverDown,
        StockOpen,
        StockClosed,
        BipodOpen,
        BipodClosed,
        BeltGrab,
        BeltRelease,
        BeltSeat,
        BeltSettle
    }

    public static Value[] All => Enum.GetValues(typeof(Value)).Cast<Value>().ToArray();
}
