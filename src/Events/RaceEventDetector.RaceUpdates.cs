using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using evneRix.Config;
using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
///     Watches the sim for things worth talking about. Three levels of insight,
///     in increasing order of what we infer ourselves: direct wire events
///     (flags, messages, contacts), telemetry we can already read (off-track,
///     on-track incidents by speed drop, pits and fuel), and analysis across
///     cars and time (multi-car pile-ups, blue flags, periodic race updates).
/// </summary>
public sealed partial class RaceEventDetector : BackgroundService
{
    private const uint FlagCheckered = 0x1;
    private const uint FlagWhite = 0x2;
    private const uint FlagGreen = 0x4;
    private const uint FlagYellow = 0x8;
    private const uint FlagRed = 0x10;
    private const uint FlagYellowWaving = 0x100;
    private const uint FlagOneLapToGreen = 0x200;
    private const uint FlagCaution = 0x4000;
    private const uint FlagCautionWaving = 0x8000;

    private readonly record struct Sample(float Speed, double Pct, int Surface, bool OnPit);

    private sealed record Frame(double T, Dictionary<int, Sample> Cars);

    private sealed partial record Mishap(double T, double Pct, int[] Cars, bool Minor, int Nearby = 0, RaceEvent? Event = null)
    {
        public double? Lost { get; set; }
        public IReadOnlyDictionary<int, int> Was { get; init; } = new Dictionary<int, int>();
        public int Places { get; set; }
    }

    private void DetectRaceUpdate(RaceSnapshot cur, List<CarState> running, double t)
    {
        // TryAdd keeps the first position seen for each car as its start, so movers are measured
        // against the grid or against where a late joiner first showed up.
        foreach (var c in running) _startPos.TryAdd(c.CarIdx, (c.Position, c.ClassPosition));
        var interval = _league.Value.RaceUpdateMinutes * 60d;
        if (interval <= 0 || running.Count < 2) return;
        // the clock for the first update starts on the first call
        if (double.IsNaN(_lastUpdateAt)) _lastUpdateAt = t;
        // if the race is shorter than two intervals, give the first update at the halfway point
        if (_updatesSent == 0 && RaceLength(cur, t) is { } len && len < 2 * interval) interval = len / 2;
        if (t - _lastUpdateAt < interval) return;
        if (cur.LapsRemaining is >= 0 and <= 2) return; // the final laps take care of themselves
        // once the update is overdue by 90 s it goes out regardless
        if (t - _lastUpdateAt - interval < 90)
        {
            // until then hold it back under caution, right after a mishap or in the first minute of the race
            var underCaution = (cur.SessionFlags & (FlagYellow | FlagYellowWaving | FlagOneLapToGreen | FlagCaution | FlagCautionWaving)) != 0;
            // Only mishaps at or before t count, so a mishap stamped with a later sim time doesn't
            // hold the update back.
            if (underCaution || _mishaps.Any(m => m.T <= t && t - m.T <= 90) || t - _raceStartedAt < 60) return;
        }
        _lastUpdateAt = t;
        _updatesSent++;
        var classes = _state.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator).Select(d => d.CarClass).Distinct().Count();
        // Class positions are used only when there is more than one class and every running car
        // has one. Otherwise a zero class position would count as a move.
        var byClass = classes > 1 && running.All(c => c.ClassPosition > 0);
        var moved = running.Where(c => _startPos.ContainsKey(c.CarIdx))
            .Select(c => new PositionMove(c.CarIdx, byClass ? _startPos[c.CarIdx].ClassPosition : _startPos[c.CarIdx].Position, byClass && c.ClassPosition > 0 ? c.ClassPosition : c.Position)).ToList();
        // Biggest gain first, with ties going to the better current position, capped at three
        // names.
        var climbers = moved.Where(m => m.To < m.From).OrderByDescending(m => m.From - m.To).ThenBy(m => m.To).Take(3).ToList();
        var slippers = moved.Where(m => m.To > m.From).OrderByDescending(m => m.To - m.From).ThenBy(m => m.To).Take(3).ToList();
        var leader = running[0];
        var fastest = running.Where(c => c.BestLapTime > 0).OrderBy(c => c.BestLapTime).FirstOrDefault();
        var mostIncidents = _state.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator && d.Incidents > 0).MaxBy(d => d.Incidents);
        var parts = new List<string>();
        var rem = Remaining(cur);
        parts.Add(rem is not null ? $"Race update: {rem} to go" : "Race update");
        var p2 = running[1];
        // Clamped at zero so a stale or reordered gap never prints as negative.
        var gap = Math.Max(0, p2.GapToLeader - leader.GapToLeader);
        // same leader lap after lap and nothing close at the front = nothing to say about it
        if (leader.CarIdx != _updateLeader || gap < 2 || _updatesSinceLeader >= 2)
        {
            parts.Add($"{_state.DriverName(leader.CarIdx)} leads, {gap:0.0}s ahead of {_state.DriverName(p2.CarIdx)}");
            _updateLeader = leader.CarIdx;
            _updatesSinceLeader = 0;
        }
        else
        {
            // This line is an instruction for the text generator rather than a fact, so it still
            // reaches the update.
            parts.Add("Same leader as last time and nothing close at the front, so don't mention who's leading - talk about the rest of the field");
            _updatesSinceLeader++;
        }
        if (climbers.Count > 0) parts.Add("On the move: " + string.Join(", ", climbers.Select(m => $"{_state.DriverName(m.CarIdx)} up to P{m.To}")));
        if (slippers.Count > 0) parts.Add("Having a tough time: " + string.Join(", ", slippers.Select(m => $"{_state.DriverName(m.CarIdx)} down to P{m.To}")));
        if (fastest is not null) parts.Add($"Fastest lap so far: {_state.DriverName(fastest.CarIdx)}, {LapTime.Format(fastest.BestLapTime, 1)}");
        if (mostIncidents is not null) parts.Add($"Most incidents: {mostIncidents.Name} with {mostIncidents.Incidents}x");
        // -1 stands for no fastest lap or no incidents.
        var info = new RaceUpdateInfo(leader.CarIdx, climbers, slippers, fastest?.CarIdx ?? -1, mostIncidents?.CarIdx ?? -1, byClass);
        Emit(new RaceEvent(RaceEventType.RaceUpdate, 6, string.Join(". ", parts) + ".", SessionTime: t,
            Update: info, AllowOffScreen: true, MaxAgeSeconds: 90));
    }

    private double? RaceLength(RaceSnapshot cur, double t)
    {
        // Infinity marks a race start that hasn't been seen yet, so no length can be derived.
        if (double.IsInfinity(_raceStartedAt)) return null;
        var s = t - _raceStartedAt;
        var (laps, time) = _state.Remaining(cur);
        if (time is { } sec) return s + sec;
        if (laps is { } l && (_state.SessionOf(cur)?.Laps ?? 0) is > 0 and var total)
        {
            // extrapolate from the share of laps done so far
            var frac = (double)(total - l) / total;
            // Below 5% of laps done the estimate is too noisy to use. With 3 of 30 laps done after
            // 300 s, frac is 0.1 and the race length comes out at 3000 s.
            return frac >= .05 && s > 0 ? s / frac : null;
        }
        return null;
    }

    private string? Remaining(RaceSnapshot s)
    {
        var (laps, time) = _state.Remaining(s);
        // A lap count takes priority over time. With 1 lap left it reads "1 lap", with 3 laps "3
        // laps".
        if (laps is > 0) return $"{laps} lap{(laps == 1 ? "" : "s")}";
        // Zero or negative time left means the clock has run out and only the finish remains.
        if (time is <= 0) return "only the run to the flag";
        if (time is null) return "plenty of racing";
        if (_state.TimeLeftWorthMentioning(s) is not { } secs) return null;
        var left = TimeSpan.FromSeconds(secs);
        // For example, 3900 s reads "1 hour 5 minutes".
        return left.TotalHours >= 1
            ? $"{(int)left.TotalHours} hour{((int)left.TotalHours == 1 ? "" : "s")} {left.Minutes} minute{(left.Minutes == 1 ? "" : "s")}"
            : $"{Math.Max(1, (int)Math.Round(left.TotalMinutes))} minutes";
    }

    /// <summary>The chequered flag has fallen - everyone's home, so now there's a result to read out.</summary>
    private string Summarize(RaceSnapshot cur)
    {
        // Ordered by finishing position. Only the top ten are named, and the total count is added
        // when more cars finished.
        var finishingOrder = _state.Finished.OrderBy(kv => kv.Value).ToList();
        var parts = new List<string> {
            $"Everyone is home - final results: {string.Join(", ", finishingOrder.Take(10).Select(kv => $"P{kv.Value} {_state.DriverName(kv.Key)}"))}"
            + (finishingOrder.Count > 10 ? $" ({finishingOrder.Count} finishers)" : "")
        };
        var fastest = cur.Cars.Where(c => c.BestLapTime > 0).OrderBy(c => c.BestLapTime).FirstOrDefault();
        if (fastest is not null) parts.Add($"Fastest lap: {_state.DriverName(fastest.CarIdx)}, {LapTime.Format(fastest.BestLapTime, 1)}");
        var mostIncidents = _state.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator && d.Incidents > 0).MaxBy(d => d.Incidents);
        if (mostIncidents is not null) parts.Add($"Most incidents: {mostIncidents.Name} with {mostIncidents.Incidents}x");
        return string.Join(". ", parts) + ".";
    }

    /// <summary>One incident per car per 15-second window. An off-track is held back while the
    /// car's incident window is running and keeps a window of its own.</summary>
    private bool CanIncident(int carIdx, DateTime now, bool minor = false)
    {
        // An off-track is blocked by a running incident window as well as its own, but an incident
        // never checks the off-track window, so a real incident can follow an off-track straight
        // away.
        if (_incidentCooldown.TryGetValue(carIdx, out var last) && last > now) return false;
        var cd = minor ? _offCooldown : _incidentCooldown;
        if (minor && cd.TryGetValue(carIdx, out var lastOff) && lastOff > now) return false;
        // The window runs from this accepted call; a rejected call leaves the stored expiry
        // untouched, so repeated attempts don't extend it.
        cd[carIdx] = now.AddSeconds(15);
        return true;
    }

    private void DetectFlags(uint prev, uint cur, double t)
    {
        bool Rising(uint flag) => (prev & flag) == 0 && (cur & flag) != 0;
        // A green flag within 5 s of the race start isn't announced.
        if (Rising(FlagGreen) && t - _raceStartedAt > 5)
            Emit(new RaceEvent(RaceEventType.Flag, 8, "Green flag!", SessionTime: t));
        if (Rising(FlagOneLapToGreen))
            Emit(new RaceEvent(RaceEventType.Flag, 7, "One lap to green!", SessionTime: t));
        // Full course caution outranks a local yellow, so at most one of the two is announced per
        // change.
        if (Rising(FlagCaution) || Rising(FlagCautionWaving))
            Emit(new RaceEvent(RaceEventType.Flag, 9, "Full course caution is out!", SessionTime: t));
        else if (Rising(FlagYellow) || Rising(FlagYellowWaving))
            Emit(new RaceEvent(RaceEventType.Flag, 6, "Local yellow flag.", SessionTime: t));
        if (Rising(FlagRed))
            Emit(new RaceEvent(RaceEventType.Flag, 9, "Red flag! The session is stopped.", SessionTime: t));
        if (Rising(FlagWhite))
            Emit(new RaceEvent(RaceEventType.FinalLap, 9, "White flag - final lap!", SessionTime: t));
        // In a race session the chequered flag is announced elsewhere through the results summary.
        if (Rising(FlagCheckered) && !_state.IsRaceSession)
            Emit(new RaceEvent(RaceEventType.Finish, 7, "Checkered flag - the session is over.", SessionTime: t));
    }
}
