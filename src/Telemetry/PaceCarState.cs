namespace evneRix.Telemetry;

/// <summary>Where the pace car is and what it's doing.</summary>
public sealed record PaceCarState(int CarIdx, bool OnPitRoad, int TrackSurface, float LapDistPct)
{
    /// <summary>Out on the circuit: not on pit road and with a known track surface.</summary>
    public bool OnTrack => !OnPitRoad && TrackSurface >= 0;
}
