using System;
using System.Collections.Generic;
using System.Linq;

namespace evneRix.Events;

/// <summary>
/// A race moment worth a call: its kind, priority (1-10) and text, the car(s) it is about and
/// when it happened in session time. AllowOffScreen lets it be called while another car is on
/// screen; Replayable makes it a replay candidate; Pinpointed says its moment is known to the
/// second. Cars defaults to the car and the other car.
/// </summary>
public sealed record RaceEvent(
    RaceEventType Type,
    int Priority,
    string Description,
    int CarIdx = -1,
    int OtherCarIdx = -1,
    double SessionTime = 0,
    bool AllowOffScreen = false,
    double? MaxAgeSeconds = null,
    RaceUpdateInfo? Update = null,
    IReadOnlyList<int>? Cars = null,
    bool Replayable = false,
    bool Pinpointed = false,
    double Interest = 0,
    IReadOnlyList<RaceHighlight>? Highlights = null,
    int ProvisionalPos = 0)
{
    public IReadOnlyList<int> Cars { get; init; } = Cars ?? new[] { CarIdx, OtherCarIdx }.Where(i => i >= 0).ToArray();
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>Not for the colour commentator (a plain grid-walk row, say).</summary>
    public bool NoColour { get; init; }
    public double Interest { get; set; } = Interest;
    public bool HeavyContact { get; set; }
    /// <summary>Contact that looks likely but that no incident points confirm.</summary>
    public bool SuspectedContact { get; init; }
    /// <summary>Seconds and places the mishap cost, filled in once known.</summary>
    public double? TimeLost { get; set; }
    public int PlacesLost { get; set; }
}
