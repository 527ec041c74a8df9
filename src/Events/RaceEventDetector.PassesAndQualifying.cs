/*
 * Turns buffered telemetry frames and live snapshots into race commentary. The frame-based helpers
 * find when a car's trouble was worst, how far apart cars are around the lap, and which neighbours
 * were braking or in recent mishaps. TrackPhysicalPasses records in _physicalPass the time of each
 * close on-track overtake, and PassTime later reads that record back to date a position change.
 * PassedTrouble explains a lost place by a car in trouble instead of a clean pass.
 * DetectQualifying compares two snapshots' best laps and emits QualifyingChange events, using
 * QualiCloseness for the gap wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Hosting;
using evneRix.Telemetry;

namespace evneRix.Events;

public sealed partial class RaceEventDetector : BackgroundService
{
    // The frame (and the time the speed started dropping) where the car's
    // trouble looks worst between from and to: a sharp loss of speed, a drop
    // from the racing surface onto the grass, and with contact also another
    // car close by that was losing speed at the same moment.
    private (int Frame, double Time)? FindMoment(int carIdx, double from, double to, bool contact)
    {
        (int Frame, double T)? best = null;
        // Starting at the threshold means nothing is returned unless some frame scores strictly
        // above MinMomentScore.
        double bestScore = MinMomentScore;
        // Starts at 1 because the off-track test reads the previous frame.
        for (int i = 1; i < _frames.Count; i++)
        {
            var frame = _frames[i];
            // Pit-road frames and frames missing the car are never candidates.
            if (frame.T < from || frame.T > to || !frame.Cars.TryGetValue(carIdx, out var s) || s.OnPit)
                continue;
            var (loss, lossFrom) = LossAt(carIdx, i);
            // Only speed lost beyond the normal braking allowance counts, so ordinary braking
            // scores zero.
            double score = Math.Max(0f, loss - BrakingLossPerSecond);
            // For a real loss the moment is dated back to the peak speed before the drop, not to
            // the frame where the drop was noticed.
            double when = loss > BrakingLossPerSecond ? lossFrom : frame.T;
            // A frame adds 15 only on the step from racing surface to off track, not for every
            // frame spent off it.
            if (s.Surface == TrackSurface.OffTrack && _frames[i - 1].Cars.TryGetValue(carIdx, out var before) && before.Surface == TrackSurface.OnTrack)
                score += 15;
            // Closeness adds up to 6 points, falling linearly to 0 at ContactMeters (half that
            // distance gives 3). The neighbour's own excess speed loss is added on top.
            if (contact && NearestAt(carIdx, i, ContactMeters) is { } near)
                score += 6 * (1 - near.Distance / ContactMeters) + Math.Max(0f, LossAt(near.Car, i).Loss - BrakingLossPerSecond);
            // The strict comparison keeps the earliest frame when scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = (i, when);
            }
        }
        return best;
    }

    // Speed lost over the last second up to this frame, and when the peak was.
    private (float Loss, double At) LossAt(int carIdx, int frame)
    {
        var f = _frames[frame];
        if (!f.Cars.TryGetValue(carIdx, out var s))
            return (0f, f.T);
        // The peak starts at the current speed, so the loss returned is never negative.
        float peak = s.Speed;
        double peakT = f.T;
        // Walks back through frames no more than one second older. For example, 40 at T=9.3 and 15
        // now at T=10 gives a loss of 25 at 9.3.
        for (int i = frame - 1; i >= 0 && _frames[i].T >= f.T - 1; i--)
        {
            if (_frames[i].Cars.TryGetValue(carIdx, out var earlier) && earlier.Speed > peak)
            {
                peak = earlier.Speed;
                peakT = _frames[i].T;
            }
        }
        return (peak - s.Speed, peakT);
    }

    /// <summary>
    /// The nearest other off-pit car within withinMeters, by lap position in this frame. The
    /// nullable cast makes FirstOrDefault yield null instead of a zeroed tuple when none qualifies.
    /// </summary>
    private (int Car, double Distance)? NearestAt(int carIdx, int frame, double withinMeters)
    {
        var cars = _frames[frame].Cars;
        if (!cars.TryGetValue(carIdx, out var me))
            return null;
        return cars
            .Where(o => o.Key != carIdx && !o.Value.OnPit)
            .Select(o => (Car: o.Key, Distance: Metres(o.Value.Pct, me.Pct)))
            .Where(x => x.Distance <= withinMeters)
            .OrderBy(x => x.Distance)
            .Select(x => ((int Car, double Distance)?)x)
            .FirstOrDefault();
    }

    // Cars caught up around this car at this frame: nearby cars that were
    // braking hard, nearest first, and cars from recent mishaps close by.
    // Null when the car itself is part of a recent major mishap.
    private (List<int> Braking, List<int> InMishaps)? InvolvementAt(int carIdx, int frame)
    {
        var f = _frames[frame];
        var me = f.Cars[carIdx];
        // Mishaps both before and after this frame's time count, within MishapWindowSeconds either
        // way.
        var recent = _mishaps.Where(m => Math.Abs(m.T - f.T) <= MishapWindowSeconds).ToList();
        // The car must exist in the frame, since the indexer above is used. It is excluded
        // entirely once it belongs to a non-minor mishap.
        if (recent.Any(m => !m.Minor && m.Cars.Contains(carIdx)))
            return null;
        // Cars from nearby mishaps come ordered by the mishap's distance, deduplicated, without
        // this car. They are skipped below, so the two lists never share a car.
        var inMishaps = recent
            .Where(m => Metres(m.Pct, me.Pct) <= MishapNearMeters)
            .OrderBy(m => Metres(m.Pct, me.Pct))
            .SelectMany(m => m.Cars)
            .Where(i => i != carIdx)
            .Distinct()
            .ToList();
        // Frame indices within 1.5 s of this frame, used to look for braking anywhere near
        // this moment.
        var window = Enumerable.Range(0, _frames.Count)
            .Where(j => Math.Abs(_frames[j].T - f.T) <= 1.5)
            .ToList();
        var braking = new List<(int Car, double Distance)>();
        foreach (var (idx, s) in f.Cars)
        {
            if (idx == carIdx || s.OnPit || inMishaps.Contains(idx))
                continue;
            double distance = Metres(s.Pct, me.Pct);
            // The window always includes this frame, so Max has at least one value.
            if (distance <= ContactMeters && window.Max(j => LossAt(idx, j).Loss) >= BrakingLossPerSecond)
                braking.Add((idx, distance));
        }
        return (braking.OrderBy(x => x.Distance).Select(x => x.Car).ToList(), inMishaps);
    }

    /// <summary>
    /// Works on the live snapshot rather than buffered frames. It ignores pit road and negative
    /// surface values, and gives null when no car is in range.
    /// </summary>
    private CarState? NearestCar(CarState c, RaceSnapshot cur, double withinMeters) =>
        cur.Cars
            .Where(o => o.CarIdx != c.CarIdx && !o.OnPitRoad && o.TrackSurface >= 0)
            .Select(o => (Car: o, Distance: Metres(o.LapDistPct, c.LapDistPct)))
            .Where(x => x.Distance <= withinMeters)
            .OrderBy(x => x.Distance)
            .Select(x => x.Car)
            .FirstOrDefault();

    /// <summary>
    /// Shortest distance around the lap between two lap fractions, using 4000 m when the track
    /// length is unknown.
    /// </summary>
    private double Metres(double pctA, double pctB)
    {
        // For example, 0.95 and 0.05 give diff 0.9. The shorter way round is then 0.1, which is
        // 400 m on the fallback length.
        double diff = Math.Abs(pctA - pctB) % 1;
        return Math.Min(diff, 1 - diff) * (_state.TrackLengthMeters > 0 ? _state.TrackLengthMeters : 4000);
    }

    private string Names(IEnumerable<int> cars)
    {
        var names = cars.Distinct().Select(_state.DriverName).ToList();
        // Three names give "A, B and C", one gives just that name, and none gives an empty string.
        if (names.Count > 1)
            return string.Join(", ", names[..^1]) + " and " + names[^1];
        return string.Concat(names);
    }

    // Records each pair of cars on track where one moved from behind to just
    // ahead of the other between the two snapshots.
    private void TrackPhysicalPasses(Dictionary<int, CarState> prevById, RaceSnapshot cur, double t)
    {
        // Only cars on track that were also in the previous snapshot can pass or be passed.
        var running = cur.Cars
            .Where(c => !c.OnPitRoad && c.TrackSurface >= 0 && prevById.ContainsKey(c.CarIdx))
            .ToList();
        foreach (var passer in running)
        {
            var passerPrev = prevById[passer.CarIdx];
            // A TotalDistance jump above 0.5 between snapshots is skipped.
            if (Math.Abs(passer.TotalDistance - passerPrev.TotalDistance) > 0.5)
                continue;
            foreach (var other in running)
            {
                if (passer.CarIdx == other.CarIdx)
                    continue;
                var otherPrev = prevById[other.CarIdx];
                if (Math.Abs(other.TotalDistance - otherPrev.TotalDistance) > 0.5)
                    continue;
                // Needs strictly behind before, strictly ahead now, and less than 0.05 ahead, so a
                // pass of a lapped car far down the road isn't recorded. A later pass of the same
                // pair overwrites the time.
                if (passerPrev.TotalDistance < otherPrev.TotalDistance
                    && passer.TotalDistance > other.TotalDistance
                    && passer.TotalDistance - other.TotalDistance < 0.05)
                    _physicalPass[(passer.CarIdx, other.CarIdx)] = t;
            }
        }
    }

    // Why the passed car gave the place up, if it was in trouble rather than
    // beaten; empty for a clean pass.
    private string PassedTrouble(CarState passed, double t)
    {
        string? trouble = null;
        // Checks run in priority order, and the first cause that applies decides the wording.
        if (passed.TrackSurface == TrackSurface.OffTrack)
        {
            trouble = "is off the track";
        }
        else if ((passed.Flags & MeatballFlag) != 0 && !passed.OnPitRoad)
        {
            trouble = "is limping round with a damaged car, meatball showing";
        }
        else if (_speedHistory.TryGetValue(passed.CarIdx, out var history) && history.Count > 0)
        {
            // Highest speed in the last second of history, or 0 when there is none, which then
            // fails the 12 minimum below.
            float recentPeak = history
                .Where(x => x.T >= t - 1)
                .Select(x => x.Speed)
                .DefaultIfEmpty(0f)
                .Max();
            float now = _state.Speeds.GetValueOrDefault(passed.CarIdx);
            // Requires a peak of at least 12, a drop of at least BrakingLossPerSecond, and now at
            // most 60% of the peak. For example, 50 falling to 20 passes the 60% test because 20 ≤
            // 30.
            if (recentPeak >= 12 && recentPeak - now >= BrakingLossPerSecond && now <= recentPeak * 0.6f)
                trouble = "has just lost most of their speed, spinning or crashing";
        }

        if (trouble == null && !passed.OnPitRoad)
        {
            // Nearly stationary cars (speed 1 or below) are left out so they don't drag the median
            // down.
            var speeds = _state.Speeds.Values.Where(v => v > 1).OrderBy(v => v).ToList();
            if (speeds.Count >= 4 && _state.Speeds.TryGetValue(passed.CarIdx, out var speed))
            {
                // Takes the upper middle value for even counts. With [10, 40, 45, 50] the median
                // is 45, so a car at 22 (≤ 22.5) counts as limping.
                float median = speeds[speeds.Count / 2];
                if (median >= 20 && speed <= median * 0.5f)
                    trouble = "is limping round far off the pace with a stricken car";
            }
            // Reported in the stop record marks the car as stopped on the circuit.
            if (trouble == null && _stops.TryGetValue(passed.CarIdx, out var stop) && stop.Reported)
                trouble = "is stopped on the circuit";
        }

        // Only non-minor mishaps that started 0–10 s before t count.
        if (trouble == null && _mishaps.Any(m => m.Cars.Contains(passed.CarIdx) && !m.Minor && t - m.T is >= 0 and <= 10))
            trouble = "is caught up in an incident";

        return trouble != null
            ? ", who " + trouble + " (not a clean pass: they didn't lose the place, they were in trouble)"
            : "";
    }

    // When the passer physically got by, if that happened within about a lap.
    private double? PassTime(int passer, int passed, double t)
    {
        var car = _state.Latest?.Cars.FirstOrDefault(c => c.CarIdx == passer);
        // Lap length falls back from best lap, to last lap, to the driver's estimate, to 150 s.
        // Times of 5 s or less are treated as unset.
        float lapTime = car is not null && car.BestLapTime > 5 ? car.BestLapTime
            : car is not null && car.LastLapTime > 5 ? car.LastLapTime
            : _state.Drivers.TryGetValue(passer, out var driver) && driver.EstLapTime > 5 ? driver.EstLapTime
            : 150f;
        // A recorded pass counts if it is no older than 1.2 laps. A 90 s best lap allows 108 s,
        // and the negated test also rejects a NaN gap.
        if (!_physicalPass.TryGetValue((passer, passed), out var at) || !(t - at <= lapTime * 1.2))
            return null;
        return at;
    }

    /// <summary>
    /// Any session type containing "qual" in any case counts as qualifying.
    /// </summary>
    private bool IsQualifying => _state.SessionType.Contains("qual", StringComparison.OrdinalIgnoreCase);

    private void DetectQualifying(RaceSnapshot prev, RaceSnapshot cur, Dictionary<int, CarState> prevById, double t)
    {
        // Both orders run fastest first and leave out cars without a lap time.
        var before = prev.Cars.Where(c => c.BestLapTime > 0).OrderBy(c => c.BestLapTime).ToList();
        var timed = cur.Cars.Where(c => c.BestLapTime > 0).OrderBy(c => c.BestLapTime).ToList();
        if (timed.Count == 0)
            return;
        // More than three cars with a new or better time in one step is treated as a bulk update,
        // and nothing is announced.
        if (timed.Count(c => !prevById.TryGetValue(c.CarIdx, out var s) || s.BestLapTime <= 0 || c.BestLapTime < s.BestLapTime - 0.0005f) > 3)
            return;

        var podiumBefore = before.Take(3).Select(c => c.CarIdx).ToList();
        var podiumNow = timed.Take(3).Select(c => c.CarIdx).ToList();

        foreach (var c in timed)
        {
            if (!prevById.TryGetValue(c.CarIdx, out var was))
                continue;
            // An improvement must beat the old best by at least half a thousandth; a first time
            // always counts.
            if (was.BestLapTime > 0 && c.BestLapTime >= was.BestLapTime - 0.0005f)
                continue;

            // Positions are 1-based.
            int pos = timed.FindIndex(x => x.CarIdx == c.CarIdx) + 1;
            int prevIndex = before.FindIndex(x => x.CarIdx == c.CarIdx);
            int? prevPos = prevIndex < 0 ? null : prevIndex + 1;
            string name = _state.DriverName(c.CarIdx);
            string time = LapTime.Format(c.BestLapTime, 3);

            // Improved without gaining a place.
            if (prevPos is int stayed && stayed <= pos)
            {
                // This is announced only when the car is now within CloseQualiGap of the car ahead
                // but was not that close before. An unchanged P1 is never announced here.
                if (pos <= 1 || !(c.BestLapTime - timed[pos - 2].BestLapTime <= CloseQualiGap)
                    || stayed >= 2 && !(was.BestLapTime - before[stayed - 2].BestLapTime > CloseQualiGap))
                    continue;
                Emit(new RaceEvent(RaceEventType.QualifyingChange, pos <= 3 ? 7 : 5,
                    $"{name} improves to a {time} but stays P{pos}{QualiCloseness(timed, pos, false)}",
                    c.CarIdx, timed[pos - 2].CarIdx, t, true, 20, null, null, false, false, 0, null, pos));
                continue;
            }

            string closeness = QualiCloseness(timed, pos, pos > 1);
            // The car now directly behind, or -1 when this car is last.
            int behindCar = pos < timed.Count ? timed[pos].CarIdx : -1;

            // The earlier order was empty, so this is the first timed lap.
            if (pos == 1 && before.Count == 0)
            {
                Emit(new RaceEvent(RaceEventType.QualifyingChange, 7,
                    name + " sets the first time of the session, a " + time + ", to go top of the order",
                    c.CarIdx, -1, t, true, 30, null, null, false, false, 0, null, pos));
            }
            else if (pos == 1 && podiumBefore[0] != c.CarIdx)
            {
                // Safe to index because before is non-empty after the branch above.
                var oldPole = before[0];
                float margin = oldPole.BestLapTime - c.BestLapTime;
                Emit(new RaceEvent(RaceEventType.QualifyingChange, 9,
                    $"{name} goes fastest with a {time}, taking provisional pole from {_state.DriverName(oldPole.CarIdx)} by {margin:0.000}s"
                        + (margin <= CloseQualiGap ? " - less than a tenth in it, really close" : ""),
                    c.CarIdx, oldPole.CarIdx, t, true, 30, null, null, false, false, 0, null, pos));
            }
            else if (pos <= 3 && timed.Count > 3)
            {
                // The first of the old top three missing from the new top three, or -1.
                int knockedOut = podiumBefore.FirstOrDefault(i => !podiumNow.Contains(i), -1);
                // The car that held this position before, if it was a different car.
                int demoted = pos <= podiumBefore.Count && podiumBefore[pos - 1] != c.CarIdx ? podiumBefore[pos - 1] : -1;
                // Wording differs for a car newly into the top three and one moving up within it.
                string text = prevPos is null or > 3
                    ? $"{name} jumps onto the provisional podium in P{pos} with a {time}"
                        + (knockedOut >= 0 ? ", knocking " + _state.DriverName(knockedOut) + " out of the top three" : "")
                    : $"{name} improves to a {time} and moves up to P{pos}"
                        + (demoted >= 0 ? ", demoting " + _state.DriverName(demoted) : "")
                        + " - a change on the provisional podium";
                text += closeness;
                Emit(new RaceEvent(RaceEventType.QualifyingChange, 8, text,
                    c.CarIdx, knockedOut >= 0 ? knockedOut : demoted, t, true, 25, null, null, false, false, 0, null, pos));
            }
            else if (prevPos is null)
            {
                Emit(new RaceEvent(RaceEventType.QualifyingChange, pos <= 10 ? 6 : 5,
                    $"{name} gets a first time on the board, a {time}, good for provisional P{pos}"
                        + (behindCar >= 0 ? " ahead of " + _state.DriverName(behindCar) : "") + closeness,
                    c.CarIdx, behindCar, t, true, 20, null, null, false, false, 0, null, pos));
            }
            else
            {
                // The gain is at least one, since cases that kept or lost position continued
                // above.
                int fromPos = prevPos.Value;
                int gained = fromPos - pos;
                Emit(new RaceEvent(RaceEventType.QualifyingChange, gained >= 3 || pos <= 10 ? 6 : 5,
                    $"{name} improves to a {time}, up {(gained == 1 ? "one place" : $"{gained} places")} from P{fromPos} to P{pos}"
                        + (gained == 1 && behindCar >= 0 ? ", ahead of " + _state.DriverName(behindCar) : "") + closeness,
                    c.CarIdx, behindCar, t, true, 20, null, null, false, false, 0, null, pos));
            }
        }
    }

    // " - really close: ..." when the car at pos is within CloseQualiGap of the
    // car ahead, or (with behind) of the car behind; otherwise empty.
    private string QualiCloseness(List<CarState> timed, int pos, bool behind)
    {
        var car = timed[pos - 1];
        var parts = new List<string>();
        if (pos >= 2)
        {
            float gapAhead = car.BestLapTime - timed[pos - 2].BestLapTime;
            // Gaps under half a thousandth read as identical times.
            if (gapAhead <= CloseQualiGap)
                parts.Add(gapAhead < 0.0005f
                    ? $"identical to the thousandth with {_state.DriverName(timed[pos - 2].CarIdx)}'s time in P{pos - 1}"
                    : $"just {gapAhead:0.000}s off {_state.DriverName(timed[pos - 2].CarIdx)} in P{pos - 1}");
        }
        if (behind && pos < timed.Count)
        {
            float gapBehind = timed[pos].BestLapTime - car.BestLapTime;
            if (gapBehind <= CloseQualiGap)
                parts.Add(gapBehind < 0.0005f
                    ? $"identical to the thousandth with {_state.DriverName(timed[pos].CarIdx)} in P{pos + 1}"
                    : $"only {gapBehind:0.000}s clear of {_state.DriverName(timed[pos].CarIdx)} in P{pos + 1}");
        }
        // Joined with ", and " when both the car ahead and the car behind are close.
        return parts.Count != 0 ? " - really close: " + string.Join(", and ", parts) : "";
    }
}
