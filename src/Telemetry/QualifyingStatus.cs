using System.Collections.Generic;
using System.Linq;

namespace evneRix.Telemetry;

/// <summary>
/// One classified competitor, from a single read.
///
/// The formatter describes what the car *might still do* rather than what it is doing.
/// A negative flying-lap count means the count is not known.
///
/// <para>The projected lap, gain chance, target position and class field size default to
/// zero, so a record built without them reads as "nothing to say" about them.</para>
/// </summary>
public sealed record QualiCarStatus(
    int CarIdx,
    QualiRunKind Kind,
    int FlyingLapsLeft,
    int ProvisionalPos,
    float GapToPole,
    bool OffThisLap,
    float ProjectedLap = 0f,
    double GainChance = 0d,
    int TargetPos = 0,
    int ClassField = 0)
{
    /// <summary>True when the car is not done and its flying-lap count is not zero.</summary>
    public bool CanImprove => Kind != QualiRunKind.Done && FlyingLapsLeft != 0;

    /// <summary>True objectively: this flying lap is the last thing left to do about it.</summary>
    public bool LastChance => Kind == QualiRunKind.Flying && FlyingLapsLeft == 1;

    /// <summary>Where they provisionally sit; a position below 1 means no time has been set.</summary>
    public string Provisional =>
        ProvisionalPos switch
        {
            <= 0 => "no time set yet",
            1 => "on provisional pole",
            _ => $"provisionally P{ProvisionalPos}, {GapToPole:0.000}s off pole"
        };

    /// <summary>
    /// One clause on what the chance still is, after the provisional position -
    /// "provisionally P4, 0.312s off pole; on a flying lap - their LAST chance to improve".
    /// </summary>
    public string Describe()
    {
        // Only used where the count is 1 or more; with 1 it reads "one more flying lap", with 3 "3
        // more flying laps". A negative count would produce "-1 more flying laps", so the branches
        // that use it check the sign first.
        var may = FlyingLapsLeft == 1 ? "one more flying lap" : $"{FlyingLapsLeft} more flying laps";

        // Each run kind reads the flying-lap count its own way: zero means the time stands, a
        // negative count falls back to a plain phrase, and a positive count is quoted. The flying
        // case counts the current lap as one of them, so 3 left reads "time for 2 more after
        // this".
        string chance = Kind switch
        {
            QualiRunKind.Done =>
                "their session is over - the time stands",

            QualiRunKind.InPits =>
                FlyingLapsLeft == 0 ? "in the pits with no time left to run again - the time stands"
                : FlyingLapsLeft < 0 ? "in the pits"
                : $"in the pits, with time for {may} if they go out now",

            QualiRunKind.OutLap =>
                FlyingLapsLeft switch
                {
                    1 => "on an out lap, preparing for one last flying lap",
                    0 => "on an out lap, but the flag will beat them to the line - no flying lap to come",
                    _ when FlyingLapsLeft > 0 => $"on an out lap, with time for {FlyingLapsLeft} flying laps",
                    _ => "on an out lap, preparing for a flying lap",
                },

            QualiRunKind.Flying =>
                // Without a known count the plain read is kept rather than saying nothing.
                FlyingLapsLeft switch
                {
                    1 => "on a flying lap - their LAST chance to improve" + (OffThisLap ? " (but went off on this lap, so it will be invalidated)" : ""),
                    0 => "on track, but with no timed laps left - the time stands",
                    _ => (FlyingLapsLeft < 0 ? "on a flying lap" : $"on a flying lap, with time for {FlyingLapsLeft - 1} more after this")
                         + (OffThisLap ? " (but went off on this lap, so it will be invalidated)" : "")
                },

            _ =>
                // Any other run kind: on track, but not on a lap that can improve the time.
                "on track but off the pace this lap (cooling down, or the lap has gone)"
                + (FlyingLapsLeft == 0 ? ", and out of time - the time stands"
                   : FlyingLapsLeft > 0 ? $", time for {may}"
                   : "")
        };

        // The provisional clause always comes first and the chance clause second, joined by "; ",
        // so a reader gets where the car sits before what it can still do.
        return Provisional + "; " + chance;
    }
}

/// <summary>
/// The session facts the formatter and the rule need alongside the cars.
/// </summary>
public sealed record QualiSessionStatus(
    string Rules,
    double? TimeLeft,
    bool FlagOut,
    int PoleCarIdx,
    float PoleTime,
    int CanImprove,
    int NoTimeYet,
    double? FinishCountdown = null);

/// <summary>One row of a walked grid.</summary>
public sealed record GridSlot(int CarIdx, int Position, float QualifyTime);

/// <summary>
/// A finished qualifying walk: the grid slots and the row the field has been called to.
/// </summary>
public sealed record GridWalk(IReadOnlyList<GridSlot> Slots, int CalledRow);
