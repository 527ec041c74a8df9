/*
 * Two immutable positional records hold per-car standings and track-condition values; being
 * records, they compare by value and contain no logic.
 */
namespace evneRix.Dashboard;

/// <summary>
/// Trailing parameters have defaults and may be omitted: strings empty, colour and flag lists null,
/// Incidents -1, FinishPosition 0.
/// </summary>
public sealed record CarView(
    int CarIdx,
    int Position,
    int ClassPosition,
    string Number,
    string Name,
    string Team,
    string CarClass,
    string ClassColor,
    int IRating,
    string License,
    int Lap,
    float LapPct,
    float GapToLeader,
    float? Interval,
    double? IntervalMeters,
    int LapsDown,
    string Status,
    float LastLap,
    float BestLap,
    bool FastestLap,
    bool InBattle,
    string CarName = "",
    string Country = "",
    string CountryCode = "",
    IReadOnlyList<string>? CarFlags = null,
    int Incidents = -1,
    int FinishPosition = 0,
    IReadOnlyList<string>? CarColors = null,
    IReadOnlyList<string>? HelmetColors = null,
    IReadOnlyList<string>? NumberColors = null);

/// <summary>
/// Every parameter is required, with no defaults.
/// </summary>
public sealed record ConditionsView(
    float AirTemp,
    float TrackTemp,
    string Sky,
    string Wetness,
    float Precipitation,
    float WindKph,
    bool DeclaredWet,
    string Rubber);
