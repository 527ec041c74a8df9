using System;
using IRSDKSharper;

namespace evneRix.Telemetry;

/// <summary>Immutable snapshot of a single car's state for identity and time gaps.</summary>
public sealed record CarState(
    int CarIdx,
    int Position,
    int Lap,
    int LapCompleted,
    float LapDistPct,
    bool OnPitRoad,
    float GapToLeader,
    int TrackSurface,
    int ClassPosition = 0,
    float LastLapTime = 0,
    float BestLapTime = 0,
    float EstTime = 0,
    uint Flags = 0)
{
    /// <summary>
    /// Completed laps plus the fraction of the current lap, so cars on different laps still order
    /// correctly: 12 laps done at 0.25 gives 12.25.
    /// </summary>
    public double TotalDistance => LapCompleted + LapDistPct;
}

/// <summary>Telemetry snapshot specific to the player car.</summary>
public sealed record PlayerSample(
    int CarIdx,
    float Yaw,
    float Speed,
    float LapDistPct,
    bool OnTrack,
    bool OnPitRoad);

/// <summary>The gap between a car and the car ahead of it over the last few laps.
/// How the gap is changing, and (when closing) roughly how long until one catches the other.</summary>
public sealed record GapTrend(
    int CarIdx,       // car behind
    int AheadIdx,     // car ahead
    double Gap,       // current gap (seconds)
    int Laps,         // laps in the sample
    double Gained,    // seconds gained (minus lost) across the sample
    double LastLap,   // seconds gained on the final lap of the sample
    int Streak)       // consecutive samples with the same-signed gap change
{
    /// <summary>Seconds gained (or lost) per lap.</summary>
    public double PerLap => Laps <= 0 ? 0 : Gained / Laps;

    /// <summary>Laps until the gap closes, if the gap is closing at a usable rate (at least
    /// 0.05s a lap); null otherwise.</summary>
    public double? LapsToCatch => PerLap >= 0.05 ? Gap / PerLap : null;

    /// <summary>A phrase for the streamer-facing narration; empty when there is nothing
    /// worth saying yet.</summary>
    public string Describe(bool fromBehind)
    {
        // Says nothing until a lap is sampled, the rate reaches 0.1s a lap, and the gap is at most
        // 30s. Because LapsToCatch starts at 0.05s, a car closing at 0.07s a lap still gets a
        // catch estimate but no phrase.
        if (Laps == 0 || Math.Abs(PerLap) < 0.1 || Gap > 30) return "";
        // PerLap 0.34 over 4 laps reads "about 0.3s a lap over the last 4 laps".
        var rate = $"about {Math.Abs(PerLap):0.0}s a lap over the last {(Laps == 1 ? "lap" : $"{Laps} laps")}";
        // Only the streak's length counts, not its sign, so three or more same-signed changes read
        // as "steadily" whether the car is gaining or losing.
        var trend = Math.Abs(Streak) >= 3 ? "steadily " : "";
        return PerLap > 0
            ? fromBehind
                ? $"{trend}catching the car ahead by {rate}"
                : $"the car behind is {trend}catching them by {rate}"
            : fromBehind
                ? $"{trend}dropping back from the car ahead by {rate}"
                : $"{trend}pulling away from the car behind by {rate}";
    }
}
