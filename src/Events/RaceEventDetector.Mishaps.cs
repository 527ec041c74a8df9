using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using evneRix.Telemetry;

namespace evneRix.Events;

public sealed partial class RaceEventDetector : BackgroundService
{
    /// <summary>
    /// Works out which other cars a call about this car can mention. Returns null when the car
    /// is itself part of a recent, non-minor mishap. Otherwise gives the cars seen braking hard
    /// within 25 m of it (nearest first) and the cars from recent mishaps within 60 m of it
    /// (nearest mishap first).
    /// </summary>
    private (List<int> Braking, List<int> Together)? Involvement(CarState c, RaceSnapshot cur, double t)
    {
        // Mishaps count as recent for 10 s. The upper bound also accepts one stamped up to a
        // second after t, so a mishap logged just ahead of this frame is still seen.
        var recent = _mishaps.Where(m => t - m.T <= MishapWindowSeconds && m.T <= t + 1).ToList();
        // A car that is itself in a recent non-minor mishap gets no involvement lists at all.
        // Minor mishaps (off-track alone or unconfirmed) do not block it.
        if (recent.Any(m => !m.Minor && m.Cars.Contains(c.CarIdx))) return null;
        // Distinct keeps the first occurrence, so cars from the nearest mishap come first in the
        // list.
        var others = recent.Where(m => Metres(m.Pct, c.LapDistPct) <= MishapNearMeters)
                           .OrderBy(m => Metres(m.Pct, c.LapDistPct)).SelectMany(m => m.Cars).Where(i => i != c.CarIdx)
                           .Distinct()
                           .ToList();
        var braking = new List<(int Car, double Metres)>();
        foreach (var o in cur.Cars)
        {
            // Cars already listed from a mishap are skipped, so no car ends up in both lists.
            if (o.CarIdx == c.CarIdx || o.OnPitRoad || o.TrackSurface < 0 || others.Contains(o.CarIdx)) continue;
            var d = Metres(o.LapDistPct, c.LapDistPct);
            if (d > ContactMeters || !_speedHistory.TryGetValue(o.CarIdx, out var hist) || hist.Count == 0) continue;
            // This is the peak speed over the last second. With no samples in that window it is 0,
            // which always fails the 12 check below.
            var peak = hist.Where(x => x.T >= t - 1).Select(x => x.Speed).DefaultIfEmpty(0f).Max();
            var now = _state.Speeds.GetValueOrDefault(o.CarIdx);
            // All three tests must hold: the car was doing at least 12, it shed at least
            // BrakingLossPerSecond, and it is now at no more than 60% of that peak. For example,
            // peak 30 and now 15 is a loss of 15 with 15 <= 18, so it counts if
            // BrakingLossPerSecond <= 15.
            if (peak >= 12f && peak - now >= BrakingLossPerSecond && now <= peak * 0.6f)
                braking.Add((o.CarIdx, d));
        }
        return (braking.OrderBy(x => x.Metres).Select(x => x.Car).ToList(), others);
    }

    /// <summary>
    /// Records and emits a call about one car's mishap: notes a pass of one of the cars just
    /// before it, where on the lap it happened (and whether this spot has caught people out
    /// before), puts the other cars on a cooldown, and scores the call's interest.
    /// </summary>
    private void EmitMishap(RaceEventType type, int priority, string desc, int carIdx, double pct, (List<int> Braking, List<int> Together) inv, double t, DateTime now, double? maxAge, bool pinpointed = false, Func<int[], int> nearby = null, bool unconfirmed = false)
    {
        // Together comes before Braking, so the second car named on the event prefers a car from a
        // mishap over one that was only braking nearby.
        var others = inv.Together.Concat(inv.Braking).Distinct().ToList();
        // The car the call is about is always first in the array.
        var cars = others.Prepend(carIdx).ToArray();
        // A pass is a cause when its slower car is among these cars and it happened in the 4 s up
        // to t. The most recent such pass wins.
        var cause = _tookPlaceAt
            .Where(p => cars.Contains(p.Key.Slower) && t >= p.Value && t - p.Value <= 4)
            .Select(p => (p.Key, p.Value)).OrderByDescending(p => p.Value).FirstOrDefault();
        // With no match, FirstOrDefault gives a default tuple whose time is 0, so this test means
        // a pass was found.
        if (cause.Value > 0)
            desc += $" (just after {_state.DriverName(cause.Key.Slower)} was passed by {_state.DriverName(cause.Key.Faster)}, so that pass was no clean one)";
        var troubleNote = TroubleSpot(cars, pct, t);
        // A repeat-trouble note replaces the plain place note and is not added alongside it.
        desc += troubleNote.Length > 0 ? troubleNote : Spot(pct);
        // Unconfirmed calls put no one on cooldown.
        if (!unconfirmed)
        {
            foreach (var i in others) _incidentCooldown[i] = now.AddSeconds(15);
        }
        var nearbyNow = nearby is not null ? nearby(cars) : 0;
        var lost = TimeLost(cars, t);
        var ev = new RaceEvent(type, priority, desc, carIdx, others.FirstOrDefault(-1), t, false, maxAge,
            Cars: others.Count > 0 ? cars : null,
            Replayable: type != RaceEventType.Incident || pinpointed, Pinpointed: pinpointed,
            Interest: _scorer.Incident(type, cars, nearbyNow, PointsAround(t, cars), lost, 0))
        { HeavyContact = HasHeavyContact(t, cars), TimeLost = lost, SuspectedContact = unconfirmed };
        // Only an off-track with no other cars, or an unconfirmed one, is minor. Was holds the
        // positions known before the mishap so places lost can be measured later.
        _mishaps.Add(new Mishap(t, pct, cars, type == RaceEventType.OffTrack && (others.Count == 0 || unconfirmed), nearbyNow, ev)
        { Lost = lost, Was = cars.Where(c => _lastKnownPos.GetValueOrDefault(c) > 0).ToDictionary(c => c, c => _lastKnownPos[c]) });
        Emit(ev);
    }

    /// <summary>
    /// Remembers where on the lap this trouble was and, if others came unstuck at about the
    /// same place earlier in the session, says how often it has happened here, how many
    /// different drivers it caught out and how often for the repeat offender among these cars.
    /// Returns "" when there is no earlier trouble here or the place can't be told.
    /// </summary>
    private string TroubleSpot(int[] cars, double pct, double t)
    {
        if (pct < 0 || pct > 1 || _state.TrackLengthMeters <= 0) return ""; // no usable place: say nothing about where
        // This is taken before the current trouble is added, so it holds only earlier trouble at
        // least 10 s old within SameCornerMeters.
        var before = _trouble.Where(x => x.T < t - 10 && Metres(x.Pct, pct) <= SameCornerMeters).ToList();
        // The same cars at the same spot within 10 s are recorded once, so a crash reported
        // several ways does not count as repeat trouble.
        if (!_trouble.Any(x => Math.Abs(x.T - t) <= 10 && x.Cars.Intersect(cars).Any() && Metres(x.Pct, pct) <= SameCornerMeters))
            _trouble.Add((t, pct, cars));
        if (before.Count == 0) return "";
        var faces = cars.Where(c => before.Any(x => x.Cars.Contains(c))).ToList();
        static string Nth(int n) => n == 2 ? "second" : n == 3 ? "third" : n == 4 ? "fourth" : n == 5 ? "fifth" : $"{n}th";
        // The +1 counts this one. For example, two earlier entries make this the "third" time.
        var total = before.Count + 1;
        var different = before.SelectMany(x => x.Cars).Concat(cars).Distinct().Count();
        var d = $" - that's the {Nth(total)} time someone has come unstuck here this session (the corner {LapPlace(pct)}: "
              + "call it by its name if you're sure which one that is at this track; if not, just say 'here' or 'there', not 'this corner' or 'that corner')";
        if (different > 1 && total >= 3) d += $" ({different} different drivers caught out here now)";
        if (faces.Count > 0)
        {
            // Each count includes this time. On a tie the first such car in cars order is named.
            var (car, reps) = faces.Select(c => (c, 1 + before.Count(x => x.Cars.Contains(c)))).OrderByDescending(x => x.Item2).First();
            d += $", and the {Nth(reps)} time here for {_state.DriverName(car)}";
        }
        return d;
    }

    /// <summary>Describes a point on the lap (0..1) as metres past the start/finish line, along with the lap length.</summary>
    private string LapPlace(double pct) => $"about {pct * _state.TrackLengthMeters:0} m past the start/finish line on this {_state.TrackLengthMeters / 1000:0.00} km lap";

    /// <summary>Where on the lap something happened, as a note for the commentary. Nothing if the place or the track length isn't known.</summary>
    private string Spot(double? pct) => pct is >= 0 and <= 1 && _state.TrackLengthMeters > 0
        ? $" ({LapPlace(pct.Value)}: if you're sure which corner or part of the track that is here, you can name it; otherwise don't say where)"
        : "";

    /// <summary>How far round the lap this car was at the recorded frame closest to the given time, if within a second and not in the pits.</summary>
    private double? PctAt(int carIdx, double t)
    {
        // This picks the frame nearest in time among those containing this car.
        Frame f = null;
        foreach (var x in _frames)
            if (x.Cars.ContainsKey(carIdx) && (f is null || Math.Abs(x.T - t) < Math.Abs(f.T - t))) f = x;
        // The result is null if even the nearest frame is over a second away or the car was in the
        // pits.
        return f is not null && Math.Abs(f.T - t) <= 1 && f.Cars[carIdx] is { OnPit: false } s ? s.Pct : null;
    }

    /// <summary>
    /// For mishaps of the last 25 seconds, updates the time and places they have cost the cars
    /// involved and rescores the interest of their calls when that changes.
    /// </summary>
    private void RescoreCost(RaceSnapshot cur, double t, bool racing)
    {
        foreach (var m in _mishaps)
        {
            var ev = m.Event;
            if (ev is null || t < m.T || t - m.T > TimeLostWindowSeconds) continue;
            // The cost only ever grows, and only in steps of at least 0.5 s, so small jitter in
            // the gap tracker does not trigger a rescore.
            var lost = TimeLost(m.Cars, m.T) is { } l2 && l2 >= (m.Lost ?? 0) + 0.5 ? l2 : m.Lost; // up only, by at least half a second
            // Places are only measured while racing. Taking the max keeps the figure from falling
            // when a car regains positions; a positive difference means positions dropped.
            var places = !racing ? m.Places
                : Math.Max(m.Places, cur.Cars.Where(c => c.Position > 0 && m.Was.ContainsKey(c.CarIdx)).Select(c => c.Position - m.Was[c.CarIdx]).DefaultIfEmpty(0).Max());
            // When nothing changed, the interest is not rescored and nothing is logged.
            if (lost == m.Lost && places == m.Places) continue;
            m.Lost = lost; m.Places = places;
            ev.TimeLost = lost; ev.PlacesLost = places;
            var was = ev.Interest;
            ev.Interest = _scorer.Incident(ev.Type, m.Cars, m.Nearby, PointsAround(m.T, m.Cars), m.Lost, m.Places);
            if (ev.Interest != was) _logger.LogInformation("[{Type}] {Description}: interest {Was:0} -> {Now:0}, it has cost {Lost:0.0}s and {Places} place(s)", ev.Type, ev.Description, was, ev.Interest, lost ?? 0, places);
        }
    }

    /// <summary>
    /// The most time any of the given cars has lost since the given moment, according to the
    /// gap tracker, never below zero. Null when nothing is known.
    /// </summary>
    private double? TimeLost(IEnumerable<int> cars, double since) => cars.Select(c => _gaps.TimeLost(c, since)).Max() is { } l ? Math.Max(0, l) : null;

    /// <summary>
    /// Finds cars that have taken a big chunk out of the car ahead in a single lap and are
    /// within five seconds of it, or that have been closing steadily over several laps and
    /// will catch it within five laps, and says so (each pair at most once in a while).
    /// </summary>
    private void DetectClosing(List<CarState> running, double t)
    {
        // Each chaser/ahead pair is repeated at most once per 120 s, or once per one and a half
        // of the slowest laps if that is longer.
        var repeatSeconds = Math.Max(120, _state.SlowestLapSeconds * 1.5);
        foreach (var trend in _state.Gaps.Values)
        {
            var cut = trend.LastLap >= BigCutSeconds && trend.Gap <= BigCutWithinSeconds;
            // A steady catch is only called while the gap is still wider than a battle, so cars
            // already fighting are left to other calls.
            var catching = trend.Streak >= 3 && trend.PerLap >= 0.25 && trend.LapsToCatch is <= 5 && trend.Gap > _options.Value.BattleGapSeconds;
            if (!cut && !catching) continue;
            if (_closingAt.TryGetValue((trend.CarIdx, trend.AheadIdx), out var last) && t - last < repeatSeconds) continue;
            var ahead = running.FirstOrDefault(c => c.CarIdx == trend.AheadIdx);
            // If the car ahead is not running, the pair is not stamped and can be tried again on
            // the next pass.
            if (ahead is null) continue;
            _closingAt[(trend.CarIdx, trend.AheadIdx)] = t;
            var chaser = _state.DriverName(trend.CarIdx);
            var target = _state.DriverName(trend.AheadIdx);
            var desc = cut
                ? $"{chaser} has taken {trend.LastLap:0.0}s out of {target} in a single lap and is now {trend.Gap:0.0}s behind in the fight for P{ahead.Position}"
                : $"{chaser} is reeling in {target} for P{ahead.Position}: {trend.Gap:0.0}s behind and closing by about {trend.PerLap:0.0}s a lap over the last {trend.Laps} laps";
            // A fight for the top three gets priority 7, others get 6.
            Emit(new RaceEvent(RaceEventType.Closing, ahead.Position <= 3 ? 7 : 6, desc,
                trend.CarIdx, trend.AheadIdx, t, Interest: _scorer.Closing(trend)));
        }
    }

    /// <summary>
    /// Incident points given to each of the given cars within ten seconds of the given moment, summed per car.
    /// </summary>
    private Dictionary<int, int> PointsAround(double t, IReadOnlyCollection<int> cars) => _points
        .Where(p => cars.Contains(p.Car) && Math.Abs(p.T - t) <= 10)
        .GroupBy(p => p.Car).ToDictionary(g => g.Key, g => g.Sum(p => p.Points));

    /// <summary>
    /// Whether any of the given cars got an award of four or more incident points within ten
    /// seconds of the given moment.
    /// </summary>
    private bool HasHeavyContact(double t, IReadOnlyCollection<int> cars) =>
        _points.Any(p => p.Points >= 4 && cars.Contains(p.Car) && Math.Abs(p.T - t) <= 10);

    /// <summary>
    /// When this car and at least one of the given others got heavy incident points around
    /// the same moment, returns all of those cars, once per contact. Null otherwise.
    /// </summary>
    private List<int> MultiCarContact(int carIdx, double at, IEnumerable<int> with)
    {
        // These are all cars with a heavy award (4+ points) within 10 s of the moment.
        var multi = _points.Where(p => p.Points >= 4 && Math.Abs(p.T - at) <= 10).Select(p => p.Car).ToHashSet();
        if (!multi.Contains(carIdx)) return null;
        var all = with.Prepend(carIdx).Distinct().Where(multi.Contains).ToList();
        // If any of these cars was already reported within 10 s, nothing is returned. This keeps
        // one contact from being announced once per car.
        if (all.Count < 2 || all.Any(c => _multiCarAt.TryGetValue(c, out var prev) && Math.Abs(prev - at) <= 10)) return null;
        // Every car in the contact is stamped, so the check above suppresses repeats from any of
        // them.
        foreach (var c in all) _multiCarAt[c] = at;
        return all;
    }

    /// <summary>
    /// Rescores the interest of this car's non-minor mishaps around the given moment now that
    /// incident points are in, and marks them as heavy contact where the points say so.
    /// </summary>
    private void Rescore(int carIdx, double at)
    {
        foreach (var m in _mishaps.Where(m => m.Event is not null && !m.Minor && m.Cars.Contains(carIdx) && Math.Abs(m.T - at) <= 10))
        {
            var ev = m.Event;
            var was = ev.Interest;
            ev.Interest = _scorer.Incident(ev.Type, m.Cars, m.Nearby, PointsAround(m.T, m.Cars), m.Lost, m.Places);
            ev.HeavyContact |= HasHeavyContact(m.T, m.Cars);
            if (ev.Interest != was) _logger.LogInformation("[{Type}] {Description}: interest {Was:0} -> {Now:0} with incident points in", ev.Type, ev.Description, was, ev.Interest);
        }
    }

    /// <summary>
    /// Looks back over the three seconds before the given moment for the on-track car that
    /// spent the most time within a few metres of this car. Null if there was none.
    /// </summary>
    private int? Alongside(int carIdx, double t)
    {
        var timeAlongside = new Dictionary<int, double>();
        // The loop stops at index 1 because each frame's weight uses the frame before it.
        for (var i = _frames.Count - 1; i >= 1 && _frames[i].T >= t - TouchingWithinSeconds; i--)
        {
            // Frames after t are skipped, and so are frames where this car was absent or pitting.
            if (_frames[i].T > t || !_frames[i].Cars.TryGetValue(carIdx, out var p) || p.OnPit) continue;
            // The weight is capped at 1 s so a gap in recording does not inflate one frame's
            // share.
            var dt = Math.Min(1.0, _frames[i].T - _frames[i - 1].T);
            foreach (var (other, s) in _frames[i].Cars)
                if (other != carIdx && other != _state.PaceCarIdx && !s.OnPit && s.Surface >= 0 && Metres(s.Pct, p.Pct) <= TouchingMeters)
                    timeAlongside[other] = timeAlongside.GetValueOrDefault(other) + dt;
        }
        if (timeAlongside.Count == 0) return null;
        var pick = timeAlongside.OrderByDescending(kv => kv.Value).First();
        _logger.LogInformation("{Driver} went off with cars on top of them: {Cars} -> {Pick}", _state.DriverName(carIdx), string.Join(", ", timeAlongside.Select(kv => $"{_state.DriverName(kv.Key)} {kv.Value:0}s")), _state.DriverName(pick.Key));
        return pick.Key;
    }

    /// <summary>
    /// How many other cars on track (not the pace car, not in the pits) are within 100 m of
    /// the given point on the lap right now.
    /// </summary>
    private int NearbyNow(RaceSnapshot cur, double pct, ICollection<int> involved) => cur.Cars.Count(o => !involved.Contains(o.CarIdx) && o.CarIdx != _state.PaceCarIdx && !o.OnPitRoad && o.TrackSurface >= 0 && Metres(o.LapDistPct, pct) <= 100);

    /// <summary>As <see cref="NearbyNow"/>, but at a recorded frame.</summary>
    private int NearbyAt(int frame, double pct, ICollection<int> involved) => _frames[frame].Cars.Count(o => !involved.Contains(o.Key) && o.Key != _state.PaceCarIdx && !o.Value.OnPit && Metres(o.Value.Pct, pct) <= 100);
}
