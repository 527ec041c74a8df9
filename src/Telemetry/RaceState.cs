using System;
using System.Linq;
using evneRix.Events;

namespace evneRix.Telemetry;

/// <summary>How far a finisher's call may go ahead: hold it, call it now, or release every one pending.</summary>
public enum FinishApproach { Hold, Early, Final }

public sealed partial class RaceState
{
    /// <summary>Laps left (0 on the final lap) for a session with a lap count, and seconds left
    /// on a session clock; null where the session sets none.</summary>
    public (int? Laps, double? Time) Remaining(RaceSnapshot s)
    {
        var session = SessionOf(s);
        int? laps = session?.Laps is > 0 && s.LapsRemaining is >= 0 and < 32767 ? s.LapsRemaining : null;
        double? time = session?.TimeSeconds is > 0 && s.SessionTimeRemaining < 86400 ? s.SessionTimeRemaining : null;
        return (laps, time);
    }

    /// <summary>
    /// A finisher may be called once no car still to come is classified ahead of it, or once it has
    /// waited longer than a quarter more than the slowest lap; with nobody still to come every
    /// pending finisher goes.
    /// </summary>
    public FinishApproach FinishApproach(RaceEvent e)
    {
        if (Latest is not { } snap) return Telemetry.FinishApproach.Final;
        var toCome = YetToFinish(snap);
        if (toCome.Count == 0) return Telemetry.FinishApproach.Final;
        var pos = Finished.GetValueOrDefault(e.CarIdx);
        var waited = (DateTime.UtcNow - e.CreatedAt).TotalSeconds > SlowestLapSeconds * 1.25;
        return waited || toCome.All(c => ClassifiedPosition(c) > pos) ? Telemetry.FinishApproach.Early : Telemetry.FinishApproach.Hold;
    }
}
