using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
/// A rolling record, per car, of when it crossed fixed marks around the lap: fifty a lap, six
/// laps deep. Once two cars have both crossed a mark, the difference between their two times is
/// the gap between them at that mark. Comparing it with the gap at the same mark on earlier laps
/// gives the trend. Marks are only filled in between frames at most two seconds and half a lap
/// apart. A pit visit or a caution makes everything recorded before it unusable for trends.
/// </summary>
public sealed class GapTracker
{
    // Marks per lap.
    public const int Marks = 50;

    const int KeepLaps = 6;
    /// <summary>
    /// The ring holds six laps of marks, so a mark index k lives in slot k % Keep and a lookup must
    /// check Mark[slot] == k to tell it from a newer lap's entry.
    /// </summary>
    const int Keep = KeepLaps * Marks;      // Ring size: six laps of marks
    /// <summary>
    /// Trend reads back TrendLaps laps from the current mark, which stays within the KeepLaps kept.
    /// </summary>
    const int TrendLaps = 4;                // Laps of that record compared

    // A change in gap between two laps smaller than this is no trend.
    const double SteadySeconds = 0.05;

    // A gap over this is not reported.
    const double MaxGapSeconds = 30;

    // Session flags of a caution, waving or not.
    const uint CautionFlags = FlagBits.Caution | FlagBits.CautionWaving;

    readonly RaceState _state;
    readonly Dictionary<int, Trail> _trails = new();
    double _now;

    public GapTracker(RaceState state) { _state = state; }

    public void Reset()
    {
        _trails.Clear();
        _state.Gaps = new Dictionary<int, GapTrend>();
    }

    /// <summary>One update per telemetry snapshot; outside racing the record is dropped.</summary>
    public void Update(RaceSnapshot cur, bool racing)
    {
        if (!racing)
        {
            if (_trails.Count > 0) Reset();
            return;
        }
        _now = cur.SessionTime;
        // Either caution bit set counts as a caution.
        bool caution = (cur.SessionFlags & CautionFlags) != 0;
        foreach (var car in cur.Cars)
        {
            if (car.CarIdx == _state.PaceCarIdx) continue;
            // A car reported off the world loses its whole record and starts over when it
            // reappears.
            if (car.TrackSurface < 0) { _trails.Remove(car.CarIdx); continue; }    // Not in the world

            double dist = car.TotalDistance;
            if (!_trails.TryGetValue(car.CarIdx, out var trail))
                _trails[car.CarIdx] = trail = new Trail { CleanFrom = (long)Math.Floor(dist * Marks) + Marks / 2 };
            double step = _now - trail.At;
            // A gap in time over two seconds, or time not moving forward, restarts the run from
            // this frame without filling marks.
            if (double.IsNaN(trail.Dist) || step <= 0 || step > 2)
            {
                trail.Dist = dist; trail.At = _now;           // New run / first sight
            }
            else if (dist > trail.Dist && dist - trail.Dist < 0.5)
            {
                // Every mark crossed since the last frame, its time interpolated between the two frames.
                for (long k = Math.Max(0, (long)Math.Floor(trail.Dist * Marks) + 1); k <= (long)Math.Floor(dist * Marks); k++)
                {
                    // Linear interpolation between the two frames: from 10.00 to 10.06 laps over
                    // 0.5 s, mark 501 (10.02 laps) gets At + 0.02/0.06 * 0.5, about At + 0.17 s.
                    trail.T[k % Keep] = trail.At + (k / (double)Marks - trail.Dist) / (dist - trail.Dist) * step;
                    trail.Mark[k % Keep] = k;
                    trail.Last = k;
                }
                trail.Dist = dist; trail.At = _now;
            }

            // A pit visit or a caution invalidates the trend: nothing logged up to here is compared.
            if (car.OnPitRoad || caution)
                trail.CleanFrom = (long)Math.Floor(dist * Marks) + 1;
        }
        // Gaps is replaced as a whole each frame, so a pair no longer measured drops out.
        _state.Gaps = Trends(cur);
    }

    // One trend per running car that has a car ahead of it: the nearest one, of the same class
    // when the field is mixed; none while either of the two is on pit road.
    Dictionary<int, GapTrend> Trends(RaceSnapshot cur)
    {
        var next = new Dictionary<int, GapTrend>();
        // A field with one class plus the pace car and spectators does not count as mixed.
        bool mixed = _state.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator)
            .Select(d => d.CarClass).Distinct().Count() > 1;
        var running = cur.Running.ToList();
        for (int i = 1; i < running.Count; i++)
        {
            var behind = running[i];
            string cls = _state.Drivers.GetValueOrDefault(behind.CarIdx)?.CarClass;
            CarState ahead = null;
            // Walks up the running order to the nearest car ahead, skipping other classes when
            // mixed.
            for (int j = i - 1; j >= 0 && ahead == null; j--)
                if (!mixed || _state.Drivers.GetValueOrDefault(running[j].CarIdx)?.CarClass == cls)
                    ahead = running[j];
            if (ahead == null || ahead.OnPitRoad || behind.OnPitRoad) continue;
            if (Trend(ahead.CarIdx, behind.CarIdx) is { } g) next[behind.CarIdx] = g;
        }
        return next;
    }

    // The current gap, read at one of the last three marks of the car behind, then the gap at
    // the same mark on each of up to TrendLaps earlier laps, and how many laps in a row it has
    // moved the same way.
    GapTrend Trend(int aheadIdx, int behindIdx)
    {
        if (!_trails.TryGetValue(aheadIdx, out var ahead) || !_trails.TryGetValue(behindIdx, out var behind)) return null;
        long cleanFrom = Math.Max(ahead.CleanFrom, behind.CleanFrom);

        long gapMark = -1;
        double gap = double.NaN;
        // Tries the newest mark and the two before it, since the car ahead may not have a time at
        // the very newest one yet.
        for (long mark = behind.Last; mark >= 0 && (mark > behind.Last - 3 && double.IsNaN(gap)); mark--)
        {
            // The current gap ignores CleanFrom; only the earlier laps it is compared with must be
            // clean.
            gap = GapAt(ahead, behind, mark, long.MinValue);
            gapMark = mark;
        }
        if (double.IsNaN(gap) || gap <= 0 || gap > MaxGapSeconds) return null;
        var history = new List<double> { gap };
        // History stops at the first lap that is unclean, missing or not positive, so it may hold
        // fewer than TrendLaps older gaps.
        for (int i = 1; i <= TrendLaps; i++)
        {
            double g = GapAt(ahead, behind, gapMark - i * Marks, cleanFrom);
            if (double.IsNaN(g) || g <= 0) break;
            history.Add(g);
        }
        int pairs = history.Count - 1;
        int streak = 0;
        for (int i = 0; i < pairs; i++)
        {
            double d = history[i + 1] - history[i];     // Older minus newer
            // A change within SteadySeconds, either way, counts as steady and ends the streak.
            int dir = d > SteadySeconds ? 1 : d < -SteadySeconds ? -1 : 0;
            // The streak counts only consecutive laps moving the same way, newest first; its sign
            // gives the direction and positive means the gap was larger before.
            if (dir == 0 || (streak != 0 && Math.Sign(streak) != dir)) break;
            streak += dir;
        }
        return new GapTrend(behindIdx, aheadIdx,
            Math.Round(gap, 2), pairs,
            pairs > 0 ? Math.Round(history[pairs] - gap, 2) : 0,
            pairs > 0 ? Math.Round(history[1] - gap, 2) : 0,
            streak);
    }

    static double GapAt(Trail ahead, Trail behind, long mark, long cleanFrom)
    {
        return mark < cleanFrom ? double.NaN : behind.Time(mark) - ahead.Time(mark);
    }

    // How much longer the car has taken from its last mark at least a second before since than
    // over the same stretch a lap earlier - up to its newest mark, and up to now. Null when no
    // such mark lies within the last lap or the lap before it is not clean.
    public double? TimeLost(int carIdx, double since)
    {
        if (!_trails.TryGetValue(carIdx, out var trail) || trail.Last < 0) return null;
        long last = trail.Last;
        long mark = last;
        // Steps back at most one lap to find the newest mark reached at least a second before
        // since; a mark with no time gives NaN and the search continues.
        for (; mark > last - Marks && !(trail.Time(mark) <= since - 1); mark--) { }     // The newest mark not later than since
        // The stretch a lap earlier must lie wholly after CleanFrom.
        if (!(trail.Time(mark) <= since - 1) || mark - Marks < trail.CleanFrom) return null;

        double start = trail.Time(mark - Marks);
        // Time lost up to the newest mark: this lap's time from mark to last minus the same
        // stretch a lap earlier.
        double atLast = trail.Time(last) - trail.Time(mark) - (trail.Time(last - Marks) - start);
        // Time lost up to now, against the lap-earlier stretch that ends one mark past last;
        // either part is NaN when its mark has no time, and the larger known one is returned.
        double atNow = _now - trail.Time(mark) - (trail.Time(last + 1 - Marks) - start);
        return double.IsNaN(atLast) && double.IsNaN(atNow) ? null
            : double.IsNaN(atLast) ? atNow : double.IsNaN(atNow) ? atLast : Math.Max(atLast, atNow);
    }

    // One car's record: each mark's time, and which mark each slot currently holds.
    sealed class Trail
    {
        public long CleanFrom;
        public double At;

        public readonly double[] T = new double[Keep];
        public readonly long[] Mark = new long[Keep];      // Mark index held per slot, -1 empty
        public long Last = -1;
        public double Dist = double.NaN;

        public Trail() { Array.Fill(Mark, -1L); }
        public double Time(long mark) { return mark < 0 || Mark[mark % Keep] != mark ? double.NaN : T[mark % Keep]; }
    }
}
