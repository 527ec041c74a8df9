using Microsoft.Extensions.Options;
using evneRix.Config;
using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
/// How worth saying a moment is - the same event weighs differently depending on who it
/// happened to, where they run, who is around them and how close the flag is.
/// </summary>
public sealed class InterestScorer
{
    // What counts as "around here" on the track.
    public const double NearbyMeters = 100;

    // How long a recorded event keeps adding to the score of a car it involved.
    const double RecentEventSeconds = 20;

    // Weight applied when every car involved is last in its field.
    const double LastPlaceFactor = 0.25;

    // Ceiling for a solo mishap that cost no places.
    const double SoloMomentCap = 28;

    // The least weight of a solo mishap that cost no places; full weight from PaceLostSeconds lost.
    const double NoPaceLostFactor = 0.25;
    /// <summary>
    /// Three seconds lost brings a solo mishap to full weight: 1.5 s gives 0.25 + 0.75 * 0.5 =
    /// 0.625.
    /// </summary>
    const double PaceLostSeconds = 3;

    // Base score of a closing car.
    const double ClosingBase = 30;

    // Weight of a mishap in a race whose time lost is unknown.
    const double NoTimingFactor = 0.5;

    // Gaps beyond this are no chase; also the bonus for the final laps.
    public const double ChaseGapSeconds = 10;

    /// <summary>
    /// The three seconds in Isolation uses this value written out.
    /// </summary>
    const double CleanAirSeconds = 3;

    // What a chase at a second a lap or more adds for its pace.
    const double RunawaySeconds = 15;

    /// <summary>
    /// Isolation's one-quarter floor uses this value written out.
    /// </summary>
    const double IsolatedFactor = 0.25;

    readonly RaceState _state;
    readonly RaceEventBus _bus;
    readonly IOptions<DirectorOptions> _options;

    public InterestScorer(RaceState state, RaceEventBus bus, IOptions<DirectorOptions> options)
    {
        _state = state;
        _bus = bus;
        _options = options;
    }

    public static bool IsMishap(RaceEventType type)
    {
        return type is RaceEventType.Crash or RaceEventType.Incident or RaceEventType.OffTrack or RaceEventType.Stopped;
    }

    // The score for an event: a base per type; for a mishap, how many cars, how many nearby,
    // incident points, the driver's record before this, time and places lost; then the best
    // placed car involved and the final laps.
    public double Incident(RaceEventType type, IReadOnlyList<int> cars, int nearby = 0, IReadOnlyDictionary<int, int> points = null, double? timeLost = null, int placesLost = 0)
    {
        if (cars.Count == 0) return 0;
        bool mishap = IsMishap(type);
        // Four or more incident points for any car counts as at-fault contact.
        bool fault = points != null && points.Values.Any(p => p >= 4);

        double timeFactor = 1;
        double s = type switch
        {
            RaceEventType.Crash => 35,
            RaceEventType.Incident => fault ? 25 : 8,
            RaceEventType.Stopped => 30,
            RaceEventType.OffTrack => 5,
            RaceEventType.LeaderChange => 55,
            RaceEventType.Overtake => 40,
            RaceEventType.Closing => ClosingBase,
            _ => 10,
        };
        if (mishap)
        {
            // Extra cars and nearby cars add to the score up to a cap: three more cars give 45,
            // five nearby give 20.
            s += Math.Min(3, cars.Count - 1) * 15;
            s += Math.Min(5, nearby) * 4;
            s += Math.Min(16, points?.Values.Sum() ?? 0) * 3;
            // A clean driver's mishap is more of a story than a habitual one's.
            if (_state.Drivers.TryGetValue(cars[0], out var driver) && driver.Incidents >= 0)
                s += 12 - Math.Min(16, Math.Max(0, driver.Incidents - (points?.GetValueOrDefault(cars[0]) ?? 0))) * 1.5;
            s += Math.Clamp(timeLost ?? 0, 0, 8) * 2;
            bool solo = cars.Count == 1 && (type == RaceEventType.OffTrack || type == RaceEventType.Incident && !fault);
            if (solo && placesLost == 0)
                s = Math.Min(s, SoloMomentCap);
            s += Math.Min(3, placesLost) * 10;
            if ((solo || type == RaceEventType.OffTrack && !fault) && placesLost == 0 && timeLost is { } t)
                timeFactor = NoPaceLostFactor + 0.75 * Math.Clamp(t / PaceLostSeconds, 0, 1);
        }
        s += cars.Max(i => PositionScore(i));
        if (FinalLaps)
            s += ChaseGapSeconds;
        s *= timeFactor;
        // A crash is not reduced for unknown timing; other mishaps in a race are halved.
        if (mishap && timeLost == null && _state.IsRaceSession && type != RaceEventType.Crash)
            s *= NoTimingFactor;
        // Weighed down only when every car involved is last; one car higher up keeps full weight.
        if (cars.All(IsLast))
            s *= LastPlaceFactor;
        return Math.Round(Math.Max(0, s), 1);
    }

    public double Closing(GapTrend gap)
    {
        double s = ClosingBase
            + Chase(gap)
            + Math.Max(PositionScore(gap.CarIdx), PositionScore(gap.AheadIdx))
            + (FinalLaps ? ChaseGapSeconds : 0);
        return Math.Round(s, 1);
    }

    // What a measured chase adds to a score: nothing unless the car behind is within
    // ChaseGapSeconds, gaining at least a tenth a lap and able to catch; then its pace (capped at
    // a second a lap) and how soon it would catch, weighted by how many laps in a row it has gained.
    public static double Chase(GapTrend gap)
    {
        if (gap == null || gap.Laps == 0 || gap.Gap > ChaseGapSeconds || gap.PerLap < 0.1 || gap.LapsToCatch is not { } laps) return 0;
        double pace = Math.Min(1, gap.PerLap);
        // Catch within one lap gives full weight, falling to nothing at eight laps: three laps
        // gives 1 - 2/7, about 0.71.
        double horizon = Math.Clamp(1 - (laps - 1) / 7, 0, 1);
        // A streak of one or less, or a negative one, gives 0.6.
        double streak = gap.Streak >= 3 ? 1 : gap.Streak == 2 ? 0.8 : 0.6;
        return Math.Round((RunawaySeconds * pace + 20 * horizon) * streak, 1);
    }

    // What the watched car is worth right now: its standing, a close same-lap neighbour or a
    // chase either way while racing, cars around it on track, recent events it was part of, and
    // a live flying lap in qualifying.
    public double Watching(int carIdx, IEnumerable<RaceEvent> except = null)
    {
        if (carIdx < 0 || _state.Latest is not { } cur) return 0;
        if (cur.Cars.FirstOrDefault(c => c.CarIdx == carIdx) is not { } car) return 0;

        double s = PositionScore(carIdx) * (car.OnPitRoad ? 0.5 : 1);
        if (_state.IsRaceSession && _state.PhaseOf(cur) == RacePhase.Racing && !car.OnPitRoad && car.Position > 0)
        {
            // The nearest running neighbour on the same lap each way, worth more the closer.
            var ranked = cur.Running.ToList();
            int at = ranked.FindIndex(c => c.CarIdx == carIdx);
            double best = double.PositiveInfinity;
            foreach (int j in new[] { at - 1, at + 1 })
            {
                // Only neighbours on the same lap and off pit road count; the interval is taken
                // with the car ahead first.
                if (at >= 0 && j >= 0 && j < ranked.Count && ranked[j] is { OnPitRoad: false } neighbour && neighbour.Lap == car.Lap)
                    best = Math.Min(best, Math.Abs(j < at ? _state.Interval(neighbour, car) : _state.Interval(car, neighbour)));
            }
            // A neighbour within twice the battle gap adds up to ClosingBase, falling linearly to
            // nothing at that distance.
            double battleGap = _options.Value.BattleGapSeconds * 2;
            if (best < battleGap)
            {
                s += ClosingBase * (1 - best / battleGap);
                if (FinalLaps)
                    s += ChaseGapSeconds;
            }

            // Chasing or being chased.
            var gaps = _state.Gaps;
            // The car this one is ahead of gives the being-chased trend; the larger of chasing and
            // being chased is added.
            var trend = gaps.Values.FirstOrDefault(g => g.AheadIdx == carIdx);
            s += Math.Max(Chase(gaps.GetValueOrDefault(carIdx)), Chase(trend));
        }

        if (!car.OnPitRoad && car.TrackSurface >= 0)
        {
            var nearby = cur.Cars.Count(o =>
                o.CarIdx != carIdx
                && !o.OnPitRoad
                && o.TrackSurface >= 0
                && Metres(o.LapDistPct, car.LapDistPct) <= NearbyMeters);
            s += Math.Min(4, nearby) * 3;
        }

        var skip = except?.ToHashSet() ?? new();
        var now = DateTime.UtcNow;
        double recentScore =
            _bus.History
                .Where(e => e.Type is RaceEventType.Overtake or RaceEventType.LeaderChange or RaceEventType.Battle or RaceEventType.Closing && !skip.Contains(e) && e.Cars.Contains(carIdx))
                .Select(e => (Item: e, Age: (now - e.CreatedAt).TotalSeconds))
                .Where(x => x.Age < RecentEventSeconds)
                .Select(x => (x.Item.Interest > 0 ? x.Item.Interest : x.Item.Priority * 3) * (1 - x.Age / RecentEventSeconds) * 0.5)
                .DefaultIfEmpty(0)
                .Max();
        s += recentScore;

        if (_state.IsQualifying
            && _state.Quali.TryGetValue(carIdx, out var q))
            s += FlyingLap(q);
        return Math.Round(Math.Max(0, s), 1);
    }

    // What a live flying lap that can still improve is worth: more the better the place it is
    // going for, the likelier the gain, and on a last chance.
    public static double FlyingLap(QualiCarStatus q)
    {
        if (q.Kind != QualiRunKind.Flying || !q.CanImprove) return 0;
        if (q.OffThisLap) return 5;
        int place = q.TargetPos > 0 ? q.TargetPos : q.ProvisionalPos;
        // With no known place a flying lap gets 0.3 standing; otherwise first scores 1 and last
        // scores 0.
        double standing = place <= 0 ? 0.3 : q.ClassField <= 1 ? 1 : 1 - (place - 1) / (double)(q.ClassField - 1);
        // A car already on provisional pole gains less from the chance of improving.
        double chanceScale = q.ProvisionalPos == 1 ? 0.6 : 1;
        double s = 12 + 30 * q.GainChance * chanceScale * (0.3 + 0.7 * Math.Clamp(standing, 0, 1))
                 + (place == 1 ? 8 * q.GainChance : 0)
                 + (q.LastChance ? 6 : 0);
        return Math.Round(s, 1);
    }

    // Whether a moment clears the bar set by what the watched car is worth, plus a margin.
    public bool WorthInterrupting(double interest, int watchingCarIdx, double margin, IEnumerable<RaceEvent> except = null)
        { return interest >= InterruptThreshold(watchingCarIdx, margin, except); }

    public double InterruptThreshold(int watchingCarIdx, double margin, IEnumerable<RaceEvent> except = null)
        { return Math.Max(_options.Value.MinInterruptInterest, Watching(watchingCarIdx, except) + margin); }

    // What its place in the field is worth: the front scores highest, the leader a little more,
    // scaled by Isolation.
    double PositionScore(int carIdx)
    {
        if (Standing(carIdx) is not (int pos, int field)) return 0;
        // A car with no position is worth a flat 5, untouched by Isolation.
        if (pos <= 0) return 5;
        // Linear through the field: in a field of 21, position 11 gives 0.5, which times 20 is 10.
        double standing = field <= 1 ? 1 : 1 - (pos - 1) / (double)(field - 1);
        return (20 * Math.Clamp(standing, 0, 1) + (pos == 1 ? 5 : 0)) * Isolation(carIdx);
    }

    // 1 with a same-lap neighbour within three seconds, falling to a quarter at fifteen seconds or
    // with none; 1 outside racing or when the interval is unknown.
    public double Isolation(int carIdx)
    {
        if (!_state.IsRaceSession || _state.Phase != RacePhase.Racing || _state.Latest is not { } cur)
            return 1;
        var ranked = cur.Running.ToList();
        int at = ranked.FindIndex(c => c.CarIdx == carIdx);
        if (at < 0 || ranked[at].OnPitRoad) return 1;
        var car = ranked[at];
        double nearest = double.PositiveInfinity;
        foreach (int j in new[] { at - 1, at + 1 })
        {
            if (j >= 0 && j < ranked.Count && ranked[j] is var neighbour
                && neighbour is { OnPitRoad: false } && neighbour.Lap == car.Lap)
                nearest = Math.Min(nearest, Math.Abs(j < at ? _state.Interval(neighbour, car) : _state.Interval(car, neighbour)));
        }
        if (double.IsNaN(nearest)) return 1;
        // With no same-lap neighbour nearest stays infinite and closeness clamps to 1, giving the
        // quarter; NaN comes only from an unknown interval.
        double closeness = Math.Clamp((nearest - 3) / 12, 0, 1);
        return 1 - 0.75 * closeness;
    }

    bool IsLast(int carIdx)
    {
        // Last means a known position equal to or beyond the field count, in a field of more than
        // one.
        return Standing(carIdx) is (int pos, int field) && field > 1 && pos > 0 && pos >= field;
    }

    // A car's standing and the field size, from the latest snapshot: its class position and
    // class field when the field is mixed and that position is known, else overall.
    (int Position, int Field)? Standing(int carIdx)
    {
        var car = _state.Latest?.Cars.FirstOrDefault(c => c.CarIdx == carIdx);
        if (car == null) return null;
        bool byClass = _state.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator).Select(d => d.CarClass).Distinct().Count() > 1
            && car.ClassPosition > 0;
        string cls = _state.Drivers.GetValueOrDefault(carIdx)?.CarClass;
        int mine = byClass ? car.ClassPosition : car.Position;
        // Field counts only cars with a known position, in the car's class when ranked by class.
        int field = _state.Latest.Cars.Count(c => c.Position > 0 && (!byClass || _state.Drivers.GetValueOrDefault(c.CarIdx)?.CarClass == cls));
        return (mine, field);
    }

    // Racing with at most one lap left.
    bool FinalLaps => _state.IsRaceSession && _state.Phase == RacePhase.Racing && _state.Latest is { } late && late.LapsRemaining is >= 0 and var left && left <= 1;

    // Distance along the track between two lap fractions, taking 4 km when the length is unknown.
    double Metres(double pctA, double pctB)
    {
        // Wraps across the line, so 0.98 and 0.02 are 0.04 of a lap apart, 160 m on the 4 km
        // default.
        double d = Math.Abs(pctA - pctB) % 1;
        return Math.Min(d, 1 - d) * (_state.TrackLengthMeters > 0 ? _state.TrackLengthMeters : 4000);
    }
}
