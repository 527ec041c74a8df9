using System.Collections.Generic;
using evneRix.Events;

namespace evneRix.Dashboard;

/// <summary>
/// Commentator-line subject: a race update with the leader, this update's
/// positional gains and losses, the fastest lap and any outlier.
/// </summary>
/// <param name="LeaderIdx">car at P1</param>
/// <param name="Gainers">positions gained in this update</param>
/// <param name="Losers">positions lost in this update</param>
/// <param name="FastestIdx">car with the fastest race lap so far</param>
/// <param name="WildIdx">outlier car, if any</param>
/// <param name="ClassPositions">positions are counted per class</param>
/// <param name="AgeSeconds">age of the update in seconds</param>
public sealed record RaceUpdateView(
    int LeaderIdx,
    IReadOnlyList<PositionMove> Gainers,
    IReadOnlyList<PositionMove> Losers,
    int FastestIdx,
    int WildIdx,
    bool ClassPositions,
    double AgeSeconds);

/// <summary>One starting-grid cell.</summary>
/// <param name="CarIdx">car in this cell</param>
/// <param name="Position">starting position</param>
/// <param name="QualifyTime">their qualifying time</param>
public sealed record GridSlotView(int CarIdx, int Position, float QualifyTime);

/// <summary>
/// The starting grid in qualifying order, with the current row and the
/// total number of rows.
/// </summary>
public sealed record GridWalkView(IReadOnlyList<GridSlotView> Slots, int Row, int Rows);
