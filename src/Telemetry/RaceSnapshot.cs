using System;
using System.Collections.Generic;
using System.Linq;

namespace evneRix.Telemetry;

/// <summary>An immutable grab of the race at the moment of the event. The caption prompt is
/// assembled from this rather than reading live state later — by render time the race has moved on.</summary>
public sealed record RaceSnapshot(
    DateTime CapturedAt,
    double SessionTime,
    int SessionNum,
    int SessionState,
    uint SessionFlags,
    int LapsRemaining,
    int CamCarIdx,
    IReadOnlyList<CarState> Cars,
    // The rest are tacked on at the end so nothing positional shifts — the original constructor
    // call (CapturedAt, SessionTime, SessionNum, SessionState, SessionFlags, LapsRemaining,
    // CamCarIdx, Cars) still binds, with these defaulted.
    int CamGroupNumber = 0,
    /// <summary>Seconds left on the session clock; ≤ 0 when there's no countdown (a lap-limited race).</summary>
    double SessionTimeRemaining = 0,
    PlayerSample? Player = null,
    /// <summary>Weather observables; null for a record captured before that was being read.</summary>
    Conditions? Weather = null,
    /// <summary>The pace car's state; null when there's no pace session or it wasn't read.</summary>
    PaceCarState? PaceCar = null,
    /// <summary>True while the iRacing scenic camera has the broadcast — its camera controls then
    /// take CamCarIdx.</summary>
    bool ScenicActive = false,
    /// <summary>Seconds into the replay being watched; &lt; 0 when there is no replay playing.</summary>
    double ReplayTime = -1,
    /// <summary>Which session that replay is re-running; &lt; 0 alongside ReplayTime.</summary>
    int ReplaySessionNum = -1,
    /// <summary>True while the sim has the session timer stopped.</summary>
    bool Paused = false,
    /// <summary>Seconds past local midnight of the sim's in-race clock; &lt; 0 when unread.</summary>
    double TimeOfDay = -1)
{
    /// <summary>The session clock a replay is actually showing — its own when there is one,
    /// otherwise the live clock. The play-by-play reasons against this: "lap 7".</summary>
    public double ViewTime => ReplayTime >= 0 ? ReplayTime : SessionTime;

    /// <summary>Cars with a classified position, in running order.</summary>
    public IEnumerable<CarState> Running =>
        Cars.Where(c => c.Position > 0).OrderBy(c => c.Position);
}
