using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
/// Qualifying as a live story rather than a result list.
///
/// What needs saying while the clock is running:
///  - a last chance: "<driver> starts their final flying lap - last chance to
///    improve on provisional P3"
///  - the clock at ten, five, two and one minutes left: provisional pole, who is
///    out there able to improve, who is in the pits with time for another run
///  - the chequered flag: cars already flying get to finish their lap
///  - the result: pole, the pole margin, and pairs of cars separated by less
///    than a tenth
///
/// For each car it also keeps a run state (in the pits, out lap, on track,
/// flying, done), the laps it can still fit in, and for a flying lap a
/// projected time. The projection is the lap's elapsed time back-projected onto
/// the fastest completed lap of the same run where one exists, else scaled by
/// the sim's own lap estimate, else extrapolated from distance covered.
///
/// Reset() wipes the grid and the per-run bookkeeping, so a new qualifying
/// session does not inherit the provisional order or who was flying when the
/// chequered flag came out.
/// </summary>
internal sealed class QualifyingTracker(RaceState state) {
    private RaceState _state = state;

    private sealed class Run {
        /// <summary>The car went off track on this lap.</summary>
        public bool Off;
        public int TimedLaps;
        public bool Done;

        /// <summary>The fastest flying lap to have gone in this run - the line a
        /// later attempt back-projects its own partial time onto.</summary>
        public List<(float pct, double t)>? Ref;
        public double RefLap;
        public double LapStartT = double.NaN;
        public bool OutLap = true;
        public bool StartedBeforeFlag = true;
        public double CheckLastChanceAt = double.NaN;
        public List<(float pct, double t)> Trace = [];
    }

    private readonly Dictionary<int, Run> _runs = new();
    private readonly Dictionary<int, double> _lastPushingAt = new();
    private readonly HashSet<int> _clockCalled = [];
    private double _flagAt = double.NaN;
    private bool _resultCalled;
    private double _lastLastChanceAt = double.NegativeInfinity;
    private double _prevRemain = double.NaN;
    private double _clockTickingAt = double.NegativeInfinity;

    public void Reset() {
        _prevRemain = double.NaN;
        _clockTickingAt = double.NegativeInfinity;
        _runs.Clear();
        _lastPushingAt.Clear();
        _clockCalled.Clear();
        _flagAt = double.NaN;
        _resultCalled = false;
        _lastLastChanceAt = double.NegativeInfinity;
        _state.Quali.Clear();
        _state.QualiSession = null;
    }

    public bool WasPushing(int carIdx, double at) =>
        _lastPushingAt.TryGetValue(carIdx, out var t) && t >= at - 2;

    // ---- reading the session ------------------------------------------------
    /// Plain-English description of how this one is run, for the HUD and for
    /// the qualifying-start announcement. Read off the session definition, so
    /// it is what the sim set up, not a guess.
    public static string DescribeRules(SessionDef? s, string scoring) {
        var parts = new List<string>();
        var mins = s?.TimeSeconds is { } ts ? $"{Math.Round(ts / 60):0} minute " : "";
        if (s?.IsLoneQualifying == true)
            parts.Add($"Lone qualifying ({mins}session): each driver runs on their own, an out lap then {(s.Laps is { } n ? $"{n} timed lap{(n == 1 ? "" : "s")}" : "their timed laps")}");
        else
            parts.Add($"Open qualifying ({mins}session): everyone on track together{(s?.Laps is { } m ? $", up to {m} timed laps each" : ", as many laps as they can fit in")}");
        parts.Add(s?.LapsToAverage > 1
            ? $"the average of {s.LapsToAverage} laps sets the grid"
            : "the best single lap sets the grid");
        if (scoring.Length > 0) parts.Add("scoring: " + scoring);
        // This is the one people misread, so it is a rule, not a detail.
        if (s?.TimeSeconds is not null)
            parts.Add("a lap started before the clock hits zero can be finished and counts, but nobody can start a new lap once the chequered flag is out");
        // Worth saying once instead of wondering why someone's lap vanished.
        parts.Add("going off track costs a driver that lap");
        return string.Join("; ", parts) + ".";
    }

    public List<RaceEvent> Update(RaceSnapshot cur, Dictionary<int, CarState> prevById) {
        var events = new List<RaceEvent>();
        var t = cur.SessionTime;
        var session = _state.SessionOf(cur);
        var rules = DescribeRules(session, _state.QualifyScoring);

        // Whether running to a clock. Open qualifying advertises a remaining
        // time of millions of seconds, which is not a clock anyone is racing.
        var timed = session?.TimeSeconds is not null && cur.SessionTimeRemaining < 86400;
        var racing = cur.SessionState >= SessionStateRacing;
        // The flag is out once the session state reaches Checkered, the
        // chequered bit is set in the session flags, or a running clock has
        // reached zero.
        var flagOut = racing && (cur.SessionState >= SessionStateCheckered || (cur.SessionFlags & FlagBits.Checkered) != 0 || (timed && cur.SessionTimeRemaining <= 0));
        var flagJustOut = flagOut && double.IsNaN(_flagAt);
        if (flagJustOut)
            _flagAt = t;

        var timedCars = cur.Cars.Where(c => c.BestLapTime > 0).OrderBy(c => c.BestLapTime).ToList();
        var timedPole = timedCars.FirstOrDefault();

        // Each timed car's provisional position, worked out once up here.
        var rank = timedCars.Select((c, n) => (c.CarIdx, n + 1)).ToDictionary(x => x.CarIdx, x => x.Item2);

        var lastChance = new List<(CarState c, QualiCarStatus st)>();
        double? finishCountdown = null;

        foreach (var c in cur.Cars) {
            if (!_runs.TryGetValue(c.CarIdx, out var run))
                _runs[c.CarIdx] = run = new Run { OutLap = c.OnPitRoad || c.BestLapTime <= 0, StartedBeforeFlag = !flagOut };

            if (prevById.TryGetValue(c.CarIdx, out var p)) {
                if (p.OnPitRoad && !c.OnPitRoad) { // left the pit to go and push
                    run.OutLap = true;
                    run.Off = false;
                    run.Trace = [];
                }
                // A negative previous lap count is treated as not yet valid, so the first real
                // count is not read as a completed lap.
                if (c.LapCompleted > p.LapCompleted && p.LapCompleted >= 0) {
                    if (!run.OutLap && !double.IsNaN(run.LapStartT) && !c.OnPitRoad)
                        run.TimedLaps++;
                    var lt = t - run.LapStartT;
                    // Only a clean timed lap becomes the reference line: not an out lap, no off,
                    // not ending in the pits, over 5 seconds, at least 20 samples reaching past
                    // 90% of the lap, and faster than the current reference. A partial trace would
                    // leave TimeAt returning NaN over the missing stretch.
                    if (!run.OutLap && !run.Off && !c.OnPitRoad && lt > 5 && run.Trace.Count >= 20
                        && run.Trace[^1].pct > 0.9f
                        && (run.Ref == null || lt < run.RefLap)) {
                        run.Ref = run.Trace;
                        run.RefLap = lt;
                    }
                    run.Trace = [];
                    // A lap completed after the flag is the car's last one.
                    if (!double.IsNaN(_flagAt) && t > _flagAt)
                        run.Done = true;
                    run.LapStartT = t;
                    run.OutLap = c.OnPitRoad;
                    run.Off = false;
                    // Fixed at lap start, so only laps begun before the flag keep a lap left once
                    // it is out.
                    run.StartedBeforeFlag = !flagOut;
                    // Waits three seconds into the lap so the run state can settle to flying
                    // before the last-chance check.
                    run.CheckLastChanceAt = t + 3;
                }
                if (p.TrackSurface == SurfaceOnTrack && c.TrackSurface == SurfaceOffTrack)
                    run.Off = true;
            }
            if (flagOut && c.OnPitRoad) run.Done = true;

            Record(c, run, t);

            var st = Status(c, run, session, timed, flagOut, cur.SessionTimeRemaining, t,
                            rank.GetValueOrDefault(c.CarIdx), timedPole == null || c.BestLapTime <= 0 ? 0 : c.BestLapTime - timedPole.BestLapTime);
            st = WithProjection(st, c, run, t, timedCars);
            _state.Quali[c.CarIdx] = st;

            // After the flag, how long until the last car still able to improve
            // reaches the line.
            if (flagOut && st.CanImprove && c.LapDistPct >= 0 && _state.Speeds.GetValueOrDefault(c.CarIdx) >= 5) {
                var finishIn = TimeToLine(c);
                // Keeps the longest time to the line among cars still able to improve, which is
                // how long until the session truly finishes.
                if (finishIn > 0) finishCountdown = Math.Max(finishCountdown ?? 0, finishIn);
            }

            if (st.Kind == QualiRunKind.Flying && st.CanImprove && !st.OffThisLap)
                _lastPushingAt[c.CarIdx] = t;

            // "Last chance" is checked once, a few seconds after a lap starts.
            if (t >= run.CheckLastChanceAt) {
                run.CheckLastChanceAt = double.NaN;
                if (racing && !flagOut && st.LastChance && (timed || session?.Laps != null))
                    lastChance.Add((c, st));
            }
        }

        // A car can leave the session between calls; its row leaves the grid
        // with it.
        foreach (var gone in _state.Quali.Keys.Where(k => cur.Cars.All(c => c.CarIdx != k)).ToList())
            _state.Quali.TryRemove(gone, out _);

        var board = _state.Quali.Values.ToList();

        // Note when the clock was last seen counting down after the flag.
        if (flagOut && cur.SessionTimeRemaining > 0 && cur.SessionTimeRemaining < 86400
            && !double.IsNaN(_prevRemain) && cur.SessionTimeRemaining < _prevRemain)
            _clockTickingAt = t;
        _prevRemain = cur.SessionTimeRemaining;
        // While the clock is still ticking, the time left on it is the figure
        // to report instead.
        if (flagOut && finishCountdown.HasValue && cur.SessionTimeRemaining > 0 && cur.SessionTimeRemaining < 86400
            && t - _clockTickingAt < 2)
            finishCountdown = cur.SessionTimeRemaining;

        _state.QualiSession = new QualiSessionStatus(
            Rules: rules,
            TimeLeft: timed && racing && !flagOut ? Math.Max(0, cur.SessionTimeRemaining) : null,
            FlagOut: flagOut,
            PoleCarIdx: timedPole?.CarIdx ?? -1,
            PoleTime: timedPole?.BestLapTime ?? 0,
            CanImprove: board.Count(s => s.CanImprove),
            NoTimeYet: board.Count(s => s.ProvisionalPos == 0),
            FinishCountdown: racing ? finishCountdown : null);

        // Everything below only means something once cars are actually out
        // there.
        if (racing is false)
            return events;

        // ---- last chance to improve ----
        foreach (var (c, st) in lastChance.OrderBy(x => x.st.ProvisionalPos > 0 ? x.st.ProvisionalPos : int.MaxValue)) {
            var callPos = st.ProvisionalPos;
            // Calls for the top five always go out; others are held back for 15 seconds after any
            // last-chance call, and sorting by position gives the front cars first pick.
            if (!(callPos is > 0 and <= 5) && t - _lastLastChanceAt < 15) continue;
            _lastLastChanceAt = t;
            var who = _state.DriverName(c.CarIdx);
            var lap = session?.IsLoneQualifying == true || (session?.Laps != null && !timed) ? "starts their final timed lap" : "starts their final flying lap before the clock runs out";
            var where = st.ProvisionalPos > 0 ? $"last chance to improve on provisional P{st.ProvisionalPos} ({LapTime.Format(c.BestLapTime, 3)})" : "last chance to set a time at all";
            events.Add(new(RaceEventType.QualifyingLastChance, st.ProvisionalPos > 0 && st.ProvisionalPos <= 3 ? 8 : 7, $"{who} {lap} - {where}", CarIdx: c.CarIdx, SessionTime: t, AllowOffScreen: false, MaxAgeSeconds: 20));
        }

        // ---- the clock, at the marks that are worth a call ----
        if (timed && !flagOut) {
            var total = session!.TimeSeconds!.Value;
            foreach (var mark in ClockCallMinutes) {
                // Each mark fires once, within a 20-second window below it, so a missed update
                // does not lose the call.
                if (cur.SessionTimeRemaining <= mark * 60 && cur.SessionTimeRemaining >= mark * 60 - 20
                    && total > mark * 60 + 30  // a session long enough that this mark means something
                    && _clockCalled.Add(mark))
                    events.Add(new(RaceEventType.QualifyingClock, 8,
                                   ClockCall(MinuteWords[mark] + " left in qualifying.", cur, board, timedPole), SessionTime: t, AllowOffScreen: true, MaxAgeSeconds: 30));
            }
        }

        // ---- the chequered flag ----
        if (flagJustOut) {
            var on = board.Where(s => s.CanImprove).OrderBy(Order).ToList();
            var msg = "The chequered flag is out - qualifying time is up! "
                    + (on.Count > 0
                        ? "Still on a final flying lap and able to improve: " + Names(on.Take(6)) + (on.Count > 6 ? $" and {on.Count - 6} more" : "") + ". Everyone else's time stands."
                        : "Nobody is on a flying lap, so the provisional grid is the final grid" + (timedPole == null ? "." : $": pole for {_state.DriverName(timedPole.CarIdx)} with a {LapTime.Format(timedPole.BestLapTime, 3)}."));
            events.Add(new(RaceEventType.QualifyingClock, 9, msg, SessionTime: t, AllowOffScreen: true, MaxAgeSeconds: 30));
        }

        // ---- the result, once nobody can improve or the dust has settled ----
        if (flagOut && !_resultCalled && timedPole != null && t - _flagAt >= 3) {
            // Three minutes after the flag the board is taken as final even if
            // some car still reads as able to improve.
            if (board.All(s => !s.CanImprove) || t - _flagAt >= 180) {
                _resultCalled = true;
                events.Add(new(RaceEventType.QualifyingResult, 9, ResultCall(timedCars, cur),
                               CarIdx: timedPole.CarIdx, SessionTime: t, AllowOffScreen: true, MaxAgeSeconds: 60));
            }
        }

        return events;
    }

    // ---- one car's run ------------------------------------------------------
    private const int SessionStateRacing = SessionState.Racing;
    private const int SessionStateCheckered = SessionState.Checkered;
    private const int SurfaceOffTrack = TrackSurface.OffTrack;
    private const int SurfaceOnTrack = TrackSurface.OnTrack;

    private QualiCarStatus Status(CarState c, Run run, SessionDef? session, bool timed, bool flagOut, double remain, double t, int provisional, float gap) {
        var push = PushLap(c);
        var frac = Math.Clamp(c.LapDistPct, 0, 1);
        var elapsed = double.IsNaN(run.LapStartT) ? double.NaN : t - run.LapStartT;

        var kind = run.Done ? QualiRunKind.Done
                 : c.OnPitRoad || c.TrackSurface < 0 ? QualiRunKind.InPits
                 : run.OutLap ? QualiRunKind.OutLap
                 : push > 0 && frac > 0.25 && elapsed > push * frac * 1.12 + 4 ? QualiRunKind.Slow
                 : QualiRunKind.Flying;

        int left;
        if (kind == QualiRunKind.Done)
            left = 0;
        else if (flagOut)
            // Nothing new starts once the flag is out; only a flying lap begun
            // before it still counts.
            left = kind == QualiRunKind.Flying && run.StartedBeforeFlag ? 1 : 0;
        else if (!timed || push <= 0)
            left = -1;
        else if (kind == QualiRunKind.InPits) {
            // A run from the pits costs an out lap at 15% over pace plus 25s in the pit lane
            // before the first timed lap. At a 90s pace that is 128.5s, so with 300s left: 1 +
            // (int)(171.5 / 90) = 2 laps.
            var need = push * 1.15 + 25;
            left = remain > need ? 1 + (int)((remain - need) / push) : 0;
        } else {
            // The out lap runs 10% slower to the line. A flying lap counts itself as one of the
            // laps left, and each further whole pace lap that starts before the clock expires adds
            // one.
            var finishIn = (1 - frac) * push * (kind == QualiRunKind.OutLap ? 1.1 : 1.0);
            var more = remain > finishIn ? 1 + (int)((remain - finishIn) / push) : 0;
            left = (kind == QualiRunKind.Flying ? 1 : 0) + more;
        }
        // The session's lap limit caps whatever the clock would allow.
        var cap = session?.Laps is { } lap ? Math.Max(0, lap - run.TimedLaps) : -1;
        // A negative value on either side means no limit from that side, so the other one decides.
        var sessionLeft = left < 0 ? cap : cap < 0 ? left : Math.Min(left, cap);

        return new(c.CarIdx, kind, sessionLeft, provisional, gap, OffThisLap: run.Off && kind == QualiRunKind.Flying);
    }

    /// The driver's own pace: their session best, else the per-lap estimate
    /// they brought into the session, else whatever they just did.
    private double PushLap(CarState c) {
        var d = _state.Drivers.GetValueOrDefault(c.CarIdx);
        // The 1% and 3% margins make pace slightly pessimistic, so laps-left and time-to-line
        // estimates do not overpromise.
        if (c.BestLapTime > 0) return c.BestLapTime * 1.01;
        return d is { EstLapTime: > 5 } ? d.EstLapTime * 1.03
             : c.LastLapTime > 0 ? c.LastLapTime : 0;
    }

    /// Keeps the lap so far as (distance, elapsed) samples, only moving forward.
    private static void Record(CarState c, Run run, double t) {
        if (run.OutLap || double.IsNaN(run.LapStartT) || c.OnPitRoad || c.LapDistPct < 0 || c.LapDistPct > 1)
            return;
        var pct = c.LapDistPct;
        // Samples must move forward by at least 0.2% of the lap. A new lap's first sample must be
        // before half distance, so a lingering reading near the end of the previous lap is not
        // taken as the start of this one.
        if (run.Trace.Count != 0 ? pct < run.Trace[^1].pct + 0.002f : pct > 0.5f)
            return;
        run.Trace.Add((pct, t - run.LapStartT));
    }

    /// The lap's own time at a point on the track, by interpolation between the
    /// two samples around it. NaN past the last sample.
    private static double TimeAt(List<(float pct, double t)> trace, float pct) {
        if (trace.Count == 0 || pct > trace[^1].pct) return double.NaN;
        var lo = 0;
        var hi = trace.Count - 1;
        while (lo < hi) {
            var mid = (lo + hi) / 2;
            if (trace[mid].pct < pct) lo = mid + 1; else hi = mid;
        }
        var (p1, t1) = trace[lo];
        // The first sample interpolates from the start line at time zero. Equal distances return
        // the later sample's time to avoid dividing by zero.
        var (p0, t0) = lo > 0 ? trace[lo - 1] : (0f, 0d);
        return p1 <= p0 ? t1 : t0 + (t1 - t0) * (pct - p0) / (p1 - p0);
    }

    // ---- projection for provisional cars ------------------------------------

    /// The size of the car's class field, and for a flying lap the projected
    /// time, the chance of improving on the next car up, and the position it
    /// is heading for.
    private QualiCarStatus WithProjection(QualiCarStatus s, CarState c, Run run, double t, List<CarState> timedCars) {
        var cls = _state.Drivers.GetValueOrDefault(c.CarIdx)?.CarClass;
        bool InField(int idx) {
            var d = _state.Drivers.GetValueOrDefault(idx);
            // A car with no driver entry is counted in; pace cars, spectators and other classes
            // are left out when a class is known.
            return d is null || !(d.IsPaceCar || d.IsSpectator || cls is not null && d.CarClass != cls);
        }
        // Every car seen this session in the same class counts, timed or not, and at least this
        // car plus the timed rivals.
        var classField = _runs.Keys.Count(InField);
        var rivalTimes = timedCars.Where(o => o.CarIdx != c.CarIdx && InField(o.CarIdx))
            .Select(o => (double)o.BestLapTime)
            .ToList();
        var field = Math.Max(classField, rivalTimes.Count + 1);
        s = s with { ClassField = field };
        if (s.Kind != QualiRunKind.Flying || !s.CanImprove || s.OffThisLap) return s;

        var push = PushLap(c);
        var frac = c.LapDistPct;
        var elapsed = t - run.LapStartT;
        double projected = 0;
        var varStrength = 0.02;

        if (!double.IsNaN(elapsed) && elapsed > 0 && frac is >= 0.05f and <= 1) {
            var est = _state.Drivers.GetValueOrDefault(c.CarIdx)?.EstLapTime ?? 0f;
            if (run.Ref is { } line && TimeAt(line, frac) is var tRef and > 0) {
                // Back-projection onto the reference lap: with a 90.0s reference that reached this
                // point at 45.0s, and 44.6s elapsed now, the projection is 90.0 + 44.6 - 45.0 =
                // 89.6s.
                projected = run.RefLap + elapsed - tRef;
                varStrength = 0.01;
            }
            else if (c.EstTime > 0.5f && est > 5) {
                // Scales the elapsed time by the sim's lap estimate over its estimate for this
                // point: 40s elapsed where the estimate reads 40.4s of a 90s lap projects 40 * 90
                // / 40.4, about 89.1s.
                projected = elapsed * est / c.EstTime;
                varStrength = 0.015;
            } else {
                // Straight extrapolation from distance covered. The 5% lower bound keeps a small
                // fraction from blowing this up, since 2s at 1% would read as a 200s lap.
                projected = elapsed / frac;
                varStrength = 0.025;
            }
        }
        // No usable projection yet: fall back to their best, or their pace.
        var crossedLine = projected > 0;
        if (!crossedLine) {
            projected = c.BestLapTime > 0 ? c.BestLapTime : push;
            frac = 0;
        }

        // The spread narrows as the lap goes on, so the gain chance sharpens toward the line. With
        // a 90s pace and the distance fallback at half distance it is 0.15 + 0.025 * 90 * 0.5 =
        // 1.275s; at the line only the 0.15s floor is left.
        var sigma = push > 0 ? 0.15 + varStrength * push * (1 - Math.Clamp(frac, 0, 1)) : 1.0;
        int target;

        var timedRank = c.BestLapTime > 0 ? 1 + rivalTimes.Count(x => x < c.BestLapTime) : 0;
        double gainChance;
        if (timedRank == 0) {
            // No time yet: any completed lap is a gain.
            gainChance = 0.8;
            target = 1 + rivalTimes.Count(x => x < projected);
        }
        else {
            // The target is the next car up; rivalTimes excludes this car, so position N's car ahead sits
            // at index N - 2. For pole the target is its own best.
            var against = timedRank == 1 ? c.BestLapTime : rivalTimes[timedRank - 2];
            // Logistic on the margin in units of sigma. Projecting exactly the target time gives
            // 0.5, and one sigma faster gives about 0.85.
            gainChance = 1 / (1 + Math.Exp(-1.7 * (against - projected) / sigma));
            // Limited to one place up at worst, so a slow projection never reads as losing
            // positions; pole stays at 1.
            target = timedRank == 1 ? 1 : Math.Min(timedRank - 1, 1 + rivalTimes.Count(x => x < projected));
        }

        return s with { ProjectedLap = crossedLine ? (float)projected : 0, GainChance = Math.Round(gainChance, 3), TargetPos = target };
    }

    private double TimeToLine(CarState c) => (1 - Math.Clamp(c.LapDistPct, 0, 1)) * PushLap(c);

    private static int Order(QualiCarStatus s) => s.ProvisionalPos > 0 ? s.ProvisionalPos : int.MaxValue;

    private string Names(IEnumerable<QualiCarStatus> cars) =>
        string.Join(", ", cars.Select(s => _state.DriverName(s.CarIdx) + " (" + (s.ProvisionalPos > 0 ? $"provisionally P{s.ProvisionalPos}" : "no time yet") + ")"));

    // ---- the status calls ---------------------------------------------------
    private string ClockCall(string lead, RaceSnapshot cur, List<QualiCarStatus> statuses, CarState? pole) {
        var parts = new List<string> { lead };
        parts.Add(pole == null ? "Nobody has set a time yet." : $"Provisional pole: {_state.DriverName(pole.CarIdx)} with a {LapTime.Format(pole.BestLapTime, 3)}.");
        var running = statuses.Where(s => s.CanImprove && s.Kind != QualiRunKind.InPits).OrderBy(Order).ToList();
        if (running.Count > 0)
            parts.Add("On track and able to improve: "
                      + string.Join(", ", running.Take(6).Select(s => $"{_state.DriverName(s.CarIdx)} ({(s.ProvisionalPos > 0 ? $"P{s.ProvisionalPos}" : "no time yet")}, {DescribeRun(s)})"))
                      + (running.Count > 6 ? $" and {running.Count - 6} more" : "") + ".");
        var pitted = statuses.Where(s => s.CanImprove && s.Kind == QualiRunKind.InPits).OrderBy(Order).ToList();
        if (pitted.Count > 0)
            parts.Add("In the pits with time for another run: " + Names(pitted.Take(4)) + (pitted.Count > 4 ? $" and {pitted.Count - 4} more" : "") + ".");
        var finished = statuses.Count(s => !s.CanImprove);
        if (finished > 0)
            parts.Add($"{finished} driver{(finished == 1 ? " has" : "s have")} no laps or time left to improve.");
        var untimed = statuses.Count(s => s.ProvisionalPos == 0 && s.CanImprove);
        if (untimed > 0)
            parts.Add($"{untimed} still to set a time.");
        if (cur.Weather != null && _state.WeatherTrend.Length > 0)
            parts.Add("Conditions: " + _state.WeatherTrend + ".");
        return string.Join(" ", parts);
    }

    private string ResultCall(List<CarState> timedCars, RaceSnapshot cur) {
        var pole = timedCars[0];
        var parts = new List<string> { $"Qualifying is over. Pole position: {_state.DriverName(pole.CarIdx)} with a {LapTime.Format(pole.BestLapTime, 3)}." };
        if (timedCars.Count > 1) {
            var margin = timedCars[1].BestLapTime - pole.BestLapTime;
            // The limit sits just above 0.1 so a gap shown as 0.100 after float rounding still
            // counts as under a tenth.
            parts.Add($"Pole margin: {margin:0.000}s{(margin <= RaceEventDetector.CloseQualiGap ? " - less than a tenth, a really close fight for pole" : "")}.");
        }
        // Starts from P2 versus P3, because the pole pair is already covered by the pole margin.
        var close = Enumerable.Range(1, Math.Max(0, timedCars.Count - 2))
            .Select(i => (pos: i + 1, ahead: timedCars[i], behind: timedCars[i + 1], gap: timedCars[i + 1].BestLapTime - timedCars[i].BestLapTime))
            .Where(x => x.gap <= RaceEventDetector.CloseQualiGap)
            .OrderBy(x => x.pos)
            .Take(3)
            .ToList();
        if (close.Count > 0)
            parts.Add("Separated by less than a tenth: "
                      + string.Join("; ", close.Select(x => $"{_state.DriverName(x.ahead.CarIdx)} (P{x.pos}) and {_state.DriverName(x.behind.CarIdx)} (P{x.pos + 1}), {x.gap:0.000}s"))
                      + ".");
        var untimed = cur.Cars.Count - timedCars.Count;
        if (untimed > 0)
            parts.Add($"{untimed} driver{(untimed == 1 ? "" : "s")} didn't set a time.");
        return string.Join(" ", parts);
    }

    private static readonly int[] ClockCallMinutes = [10, 5, 2, 1];
    private static readonly string[] MinuteWords = ["", "One minute", "Two minutes", "Three minutes", "Four minutes", "Five minutes", "Six minutes", "Seven minutes", "Eight minutes", "Nine minutes", "Ten minutes"];

    /// What a car's run is, as it reads inside a clock call.
    internal static string DescribeRun(QualiCarStatus s) => s.Kind switch {
        QualiRunKind.Flying => s.LastChance ? "on their last flying lap" : "on a flying lap",
        QualiRunKind.OutLap => "on an out lap",
        QualiRunKind.InPits => s.FlyingLapsLeft == 1 ? "in the pits, time for one more run" : "in the pits",
        _ => "on track",
    };
}
