using System;

namespace evneRix.Telemetry;

/// <summary>
/// A single session block from <c>SessionInfo:</c> YAML.
/// Qualifying detection lives here so the consumer doesn't string-match.
/// </summary>
/// <param name="SessionNum">Session number.</param>
/// <param name="SessionType">e.g. <c>"Practice"</c>, <c>"Qualify"</c>, <c>"Lone Qualify"</c>, <c>"Race"</c>.</param>
/// <param name="Laps">Lap count, or <c>null</c> if not set.</param>
/// <param name="TimeSeconds">Time limit in seconds, or <c>null</c> if not set.</param>
/// <param name="LapsToAverage">Number of laps averaged for the qualifying result.</param>
public sealed record SessionDef(
    int SessionNum,
    string SessionType,
    int? Laps = null,
    double? TimeSeconds = null,
    int LapsToAverage = 0)
{
    /// <summary>True when the session type contains "qual".</summary>
    public bool IsQualifying => SessionType.Contains("qual", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for qualifying sessions whose type also contains "lone".</summary>
    public bool IsLoneQualifying =>
        IsQualifying && SessionType.Contains("lone", StringComparison.OrdinalIgnoreCase);
}
