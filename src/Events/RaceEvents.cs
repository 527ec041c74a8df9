using System.Collections.Generic;

namespace evneRix.Events;

/// <summary>
/// Strongly-typed event payloads. Each is a small immutable record.
/// </summary>
public sealed record RaceUpdateInfo(
    int LeaderIdx,
    IReadOnlyList<PositionMove> Gainers,
    IReadOnlyList<PositionMove> Losers,
    int FastestIdx,
    int WildIdx,
    bool ClassPositions);

/// <summary>A car's position moved this update (gain or loss).</summary>
public sealed record PositionMove(int CarIdx, int From, int To);

/// <summary>
/// A race highlight: which car/incident, its kind, an interest rating, and the raw event
/// for anything that needs to reference the original telemetry.
/// </summary>
public sealed record RaceHighlight(
    RaceEventType Type,
    string Description,
    int CarIdx,
    int OtherCarIdx,
    int Lap,
    double Interest,
    RaceEvent Moment,
    string Situation = "");
