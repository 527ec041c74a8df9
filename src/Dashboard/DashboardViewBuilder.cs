using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using evneRix.Config;
using evneRix.Director;
using evneRix.Events;
using evneRix.Speech;
using evneRix.Telemetry;

namespace evneRix.Dashboard;

/// <summary>Turns the live race data into what the desk needs to draw -- the leaderboard, the
/// gaps, the nearby cars, the weather, the flags -- plus the director's hand: what is on air now,
/// the shot candidates, the events, the lines.</summary>
public sealed class DashboardViewBuilder
{
    private readonly RaceState _state;
    private readonly RaceEventBus _bus;
    private readonly BroadcastStatus _status;
    private readonly SpeechService _speech;
    private readonly TrackMapService _trackMaps;
    private readonly ReplayController _replay;
    private readonly InterestScorer _scorer;
    private readonly IOptions<LeagueOptions> _league;
    private readonly IOptions<DirectorOptions> _director;
    private readonly IOptions<SpeechOptions> _speechOptions;
    private readonly ILogger<DashboardViewBuilder> _logger;

    private const uint SessionWideBits = 0xC35F;
    private const int ParadeLaps = 3;
    private const int MaxNearbyCars = 8;
    private const double RaceUpdateSeconds = 15d;

    private string _lastFlagLog;
    private string _lastPaceLog;
    private int _clockOutSession;
    private int _leaderLapAtClockOut;

    public DashboardViewBuilder(
        RaceState state,
        RaceEventBus bus,
        BroadcastStatus status,
        SpeechService speech,
        TrackMapService trackMaps,
        ReplayController replay,
        InterestScorer scorer,
        IOptions<LeagueOptions> league,
        IOptions<DirectorOptions> director,
        IOptions<SpeechOptions> speechOptions,
        ILogger<DashboardViewBuilder> logger)
    {
        _state = state;
        _bus = bus;
        _status = status;
        _speech = speech;
        _trackMaps = trackMaps;
        _replay = replay;
        _scorer = scorer;
        _league = league;
        _director = director;
        _speechOptions = speechOptions;
        _logger = logger;
        _lastFlagLog = "";
        _paceMovedFrom = -1f;
        _paceMovedAt = DateTime.MinValue;
        _lastPaceLog = "";
        _clockOutSession = -1;
    }

    public DashboardView Build()
    {
        var snap = _state.Latest;
        var drivers = _state.Drivers;
        var now = DateTime.UtcNow;
        var trackLen = _state.TrackLengthMeters;

        List<CarView> cars = [];
        List<RelativeView> relatives = [];
        List<string> sessionFlags = [];
        List<int> caption = [];
        ConditionsView? conditions = null;
        string? paceCarLocation = null;
        var camCar = -1;
        List<string>? camFlags = null;

        if (snap is not null)
        {
            camCar = snap.CamCarIdx;
            // The one-to-green bit is dropped here so that the session flags on the desk follow
            // the same live-race rule as the flags of the viewed car.
            var flagBits = LiveOnly(snap.SessionFlags, snap);
            foreach (var (bit, flagName) in FlagNames)
            {
                // Two bits share the names "yellow" and "caution", so each name is added only
                // once. The list keeps the first matching bit's place in the order.
                if ((flagBits & bit) != 0 && !sessionFlags.Contains(flagName))
                {
                    sessionFlags.Add(flagName);
                }
            }

            var running = snap.Running.ToList();
            var leader = running.FirstOrDefault();
            var fastest = running.Where(c => c.BestLapTime > 0).OrderBy(c => c.BestLapTime).FirstOrDefault();

            // The battles: cars on the same lap within the battle gap of the one ahead, neither in the pits.
            var gap = _director.Value.BattleGapSeconds;
            HashSet<int> battles = [];
            // Running order is taken as it comes, so each car is compared only with the car
            // directly ahead. With a 1.0 s battle gap, cars at 10.2 s and 10.9 s to the leader
            // form a battle. A car 1.5 s further back does not.
            for (var i = 1; i < running.Count; i++)
            {
                CarState prev = running[i - 1], cur = running[i];
                // A zero or negative difference means equal or reversed gaps, so it never counts
                // as a battle.
                var behind = cur.GapToLeader - prev.GapToLeader;

                if (!prev.OnPitRoad && !cur.OnPitRoad && prev.Lap == cur.Lap && behind > 0 && behind <= gap)
                {
                    battles.Add(prev.CarIdx);
                    battles.Add(cur.CarIdx);
                }
            }

            // Cars without a position follow the running order, by car index.
            var parked = snap.Cars.Where(c => c.Position <= 0).OrderBy(c => c.CarIdx).ToList();
            // Positioned cars come first, so that carAhead always refers to the last positioned car
            // seen. Parked cars never replace it and never get a gap of their own.
            var cs = running.Concat(parked).ToList();
            CarState? carAhead = null;
            foreach (var c in cs)
            {
                // Cars with no driver entry are skipped entirely. They neither appear in the list
                // nor become the car ahead for the next one.
                if (!drivers.TryGetValue(c.CarIdx, out var d))
                {
                    continue;
                }

                float? gapAhead = null;
                double? distAhead = null;
                if (carAhead is not null && c.Position > 0)
                {
                    var d2 = carAhead.TotalDistance - c.TotalDistance;
                    // The gap is only computed when the car ahead is less than one full lap up.
                    // Lapped pairs get no gap to the car ahead.
                    if (d2 >= 0 && d2 < 1)
                    {
                        var lap = LapSeconds(carAhead, drivers.GetValueOrDefault(carAhead.CarIdx));
                        if (lap > 0)
                        {
                            // The lap fraction times the lap pace. For example, 0.02 of a 90 s lap
                            // gives 1.8 s.
                            var paceGap = d2 * lap;

                            // The estimated-time gap, wrapped across the line, is trusted only while it
                            // agrees with the distance gap to within a factor of three.
                            var fromEst = c.EstTime > 0 || carAhead.EstTime > 0
                                ? carAhead.EstTime - c.EstTime + (carAhead.LapDistPct < c.LapDistPct ? lap : 0d)
                                : double.NaN;
                            // A NaN fails the comparison with zero, so a missing estimate falls
                            // back to the distance gap. Below 0.1 s any non-negative estimate is
                            // accepted.
                            var fromEstOk = fromEst >= 0 &&
                                            (paceGap < 0.1 || (fromEst > paceGap / 3 && fromEst < paceGap * 3));
                            gapAhead = (float)Math.Max(0, fromEstOk ? fromEst : paceGap);
                        }
                        else if (c.GapToLeader > 0)
                        {
                            // This is only reached when no lap pace is known at all. The
                            // difference in gaps to the leader is used instead.
                            gapAhead = Math.Max(0, c.GapToLeader - carAhead.GapToLeader);
                        }

                        if (trackLen > 0)
                        {
                            distAhead = d2 * trackLen;
                        }
                    }
                }

                // Whole laps down are taken from the difference in total race distance, rounded
                // down. A deficit of 1.7 laps counts as one lap down, and a car ahead of the
                // leader counts as zero.
                var lapsDown = leader is not null && c.Position > 0
                    ? Math.Max(0, (int)Math.Floor(leader.TotalDistance - c.TotalDistance))
                    : 0;

                cars.Add(new CarView(
                    c.CarIdx, c.Position, c.ClassPosition,
                    d.CarNumber, d.Name, d.TeamName, d.CarClass, d.ClassColor, d.IRating, d.License,
                    c.Lap, c.LapDistPct, c.GapToLeader, gapAhead, distAhead, lapsDown, StatusOf(c), c.LastLapTime, c.BestLapTime,
                    fastest?.CarIdx == c.CarIdx, battles.Contains(c.CarIdx), d.CarName, d.Country, d.CountryCode,
                    CarFlagNames.Where(f => (c.Flags & f.Bit) != 0).Select(f => f.Name).ToList(),
                    d.Incidents, _state.Finished.GetValueOrDefault(c.CarIdx),
                    d.CarColors, d.HelmetColors, d.NumberColors));

                if (c.Position > 0)
                {
                    carAhead = c;
                }
            }

            // When no car is on camera, the nearby cars are built around the focus car instead.
            relatives = BuildRelative(snap, camCar >= 0 ? camCar : _state.FocusCarIdx, trackLen);
            var inShot = _state.OnScreenCars(_league.Value.OnScreenRangeMeters);
            if (camCar >= 0 && inShot.Contains(camCar))
            {
                // The car on camera leads the caption, but only while it is within the on-screen
                // range.
                caption.Add(camCar);
            }

            // In lone qualifying the caption names only the car on camera, never the cars around
            // it.
            if (_state.SessionOf(snap) is not { IsLoneQualifying: true })
            {
                caption.AddRange(relatives
                    .Where(r => r.CarIdx != camCar && inShot.Contains(r.CarIdx))
                    .OrderBy(r => Math.Abs(r.DeltaPct))
                    .Select(r => r.CarIdx)
                    .Take(MaxNearbyCars));
            }

            // Flags are only worked out when the car on camera is in the snapshot. Otherwise the
            // list stays null, not empty.
            camFlags = snap.Cars.FirstOrDefault(c => c.CarIdx == camCar) is { } viewedCar
                ? FlagsFor(viewedCar, snap)
                : null;

            if (snap.Weather is { } w)
            {
                conditions = new ConditionsView(
                    w.AirTemp, w.TrackTemp, w.Sky, w.Wetness, w.Precipitation,
                    w.WindSpeed * 3.6f, w.DeclaredWet, _state.RubberState);
            }

            var pace = snap.PaceCar;

            // Where the pace car is: out on track (also not in world during the parade laps of a
            // race), in the pits, or neither.
            paceCarLocation = pace is null
                ? null
                : PaceCarOut(snap)
                    ? "track"
                    : pace.OnPitRoad || pace.TrackSurface is TrackSurface.InPitStall or TrackSurface.ApproachingPits
                        ? "pits"
                        : pace.TrackSurface < 0 && _state.IsRaceSession && snap.SessionState == ParadeLaps
                            ? "track"
                            : null;
        }

        var shot = _status.CurrentShot;
        ShotView? shotView = shot is null
            ? null
            : new ShotView(shot.CarIdx, shot.CameraGroup, shot.Reason, shot.Source, (now - shot.StartedAt).TotalSeconds);

        OnAirView? air = null;
        var line = _status.Speaking;

        if (line is not null)
        {
            // The age is counted from when the line went to air, or from when it was written if it
            // has not aired yet.
            var age = (now - (line.AiredAt ?? line.CreatedAt)).TotalSeconds;

            // A line that is no longer being spoken stays on the desk for ten seconds after it
            // started.
            if (_speech.IsBusy || age < 10)
            {
                var booth = _speechOptions.Value.Booth(_league.Value);
                // If no booth voice matches the speaker's name, the default tuple gives index 0,
                // which is the first voice.
                var speakerIdx = line.Speaker is null
                    ? 0
                    : Math.Max(0, booth.Select((c, i) => (c, i)).FirstOrDefault(p =>
                        string.Equals(p.c.Name, line.Speaker, StringComparison.OrdinalIgnoreCase)).i);
                air = new OnAirView(line.Text, line.Subjects, _speech.IsBusy, age, booth[speakerIdx].Name, speakerIdx);
            }
        }

        var (lapsLeft, timeLeft) = snap is null ? (null, null) : _state.Remaining(snap);

        // A clock at zero or below, or a null one, shows no time left.
        if (timeLeft <= 0)
        {
            timeLeft = null;
        }

        // The "Lap X of Y" label: the leader's lap, held at the race's lap count where there is one.
        var totalLaps = snap is not null && lapsLeft is not null ? _state.SessionOf(snap)?.Laps : null;
        var leaderLap = snap?.Running.FirstOrDefault()?.Lap;
        // In a laps race the label never exceeds the race's lap count. So a leader on lap 31 of a
        // 30-lap race shows lap 30.
        var shownLeaderLap = leaderLap is > 0
            ? (int?)Math.Min(leaderLap.Value, totalLaps ?? int.MaxValue)
            : null;

        RaceUpdateView? raceUpdate = null;
        // A race update normally shows for 15 seconds. While the line that aired after it is still
        // being spoken, it stays for up to 40 seconds.
        if (_status.RaceUpdate is { } update
            && ((now - update.At).TotalSeconds < RaceUpdateSeconds
                || ((now - update.At).TotalSeconds < 40 && _speech.IsBusy && _status.Speaking?.AiredAt >= update.At)))
        {
            raceUpdate = new RaceUpdateView(
                update.Info.LeaderIdx, update.Info.Gainers, update.Info.Losers,
                update.Info.FastestIdx, update.Info.WildIdx, update.Info.ClassPositions,
                (now - update.At).TotalSeconds);
        }

        // The pre-race grid walk, while it is still running.
        GridWalkView? gridWalk = null;
        if (_state.GridWalk is { } grid && _state.Phase == RacePhase.PreRace && _state.GridWalkDone is not { IsCompleted: true })
        {
            // The row on air, kept within the grid's rows.
            var rows = (grid.Slots.Count + 1) / 2;
            // The row on air never falls behind the row before the one called. It is also kept
            // within 0 to rows - 1, and stays 0 on an empty grid.
            var row = Math.Clamp(Math.Max(_state.GridRowOnAir, grid.CalledRow - 1), 0, Math.Max(0, rows - 1));
            gridWalk = new GridWalkView(grid.Slots.Select(g => new GridSlotView(g.CarIdx, g.Position, g.QualifyTime)).ToList(), row, rows);
        }

        // A session state outside the known names shows as an empty string.
        var sessionState = snap is null || snap.SessionState < 0 || snap.SessionState >= SessionStates.Length
            ? ""
            : SessionStates[snap.SessionState];

        return new DashboardView(
            _state.IsConnected, _league.Value.Name, _league.Value.CommentatorName, _state.TrackName, _state.TrackConfig,
            trackLen, _state.SessionType, sessionState, sessionFlags, lapsLeft, timeLeft,
            camCar, _state.FocusCarIdx, _status.PinnedCarIdx,
            shotView, air, air?.Subjects ?? [], cars, relatives,
            _status.Candidates.Select(c => new CandidateView(
                    c.CarIdx, Math.Round(c.Score, 1), c.Reason, c.EventType?.ToString(), _scorer.Watching(c.CarIdx), c.Interrupt))
                .ToList(),
            _bus.History.Reverse().Take(25)
                .Select(e => new EventView(e.Type.ToString(), e.Priority, e.Description, e.CarIdx, e.OtherCarIdx, e.CreatedAt))
                .ToList(),
            _status.Lines.Reverse().Take(15)
                .Select(l => new LineView(l.Text, l.Subjects, l.CreatedAt))
                .ToList(),
            _trackMaps.Key, _trackMaps.Version, _trackMaps.Current is not null,
            _director.Value.MaxShotSeconds,
            _state.IsReplay, _replay.Busy, _replay.Status, caption,
            conditions,
            paceCarLocation,
            _state.Phase.ToString(), _state.InstantReplay, _replay.Transition,
            _state.InstantReplay ? _replay.Caption : null,
            _replay.Title, _state.InstantReplay ? _replay.Speed : null,
            _league.Value.Season, SessionTitle(), raceUpdate, gridWalk,
            shownLeaderLap, totalLaps, camFlags,
            snap?.ScenicActive ?? false,
            _state.IsQualifying ? _state.QualiSession?.FinishCountdown : null,
            camCar >= 0 ? _scorer.Watching(camCar) : null,
            _status.OverlayDebug, _status.ReplayQueue, _status.ReplayHold,
            BoothEngine(), _status.VoiceEnginesAvailable.Select(e => e.ToString()).ToList(),
            _state.InstantReplay ? _replay.Lap : null);
    }

    /// <summary>The speech service the booth is actually using -- the override's when one is
    /// selected, otherwise the engine the booth's voices share, or "Mixed" when they do not
    /// share exactly one.</summary>
    private string BoothEngine()
    {
        if (_status.VoiceEngine is { } o)
        {
            return o.ToString();
        }

        var engines = _speechOptions.Value.Booth(_league.Value).Select(c => c.Engine).Distinct().ToList();
        // When there are no voices, or the voices use more than one engine, the result is "Mixed".
        return engines.Count == 1 ? engines[0].ToString() : "Mixed";
    }

    private List<string> FlagsFor(CarState car, RaceSnapshot snap)
    {
        var bits = car.Flags;
        var source = "car";
        // The car's own session-wide bits take precedence. The session's bits are used only when
        // the car has none, and the derived ones only when the session has none either.
        if ((bits & SessionWideBits) == 0) // no session-wide flag of its own -> the session's
        {
            var sessionBits = snap.SessionFlags & SessionWideBits;
            source = "session";
            if (sessionBits == 0)
            {
                sessionBits = DerivedFlags(car, snap);
                source = "derived";
            }
            else if (_state.IsRaceSession && (sessionBits & FlagBits.Checkered) != 0 && car.Position > 0)
            {
                // Under the checkered, a car that has finished sees the checkered, the others the white.
                sessionBits = (sessionBits & ~5u) | (_state.Finished.ContainsKey(car.CarIdx) ? FlagBits.Checkered : FlagBits.White);
            }

            // Car-only bits such as blue or black stay alongside whichever session-wide bits are
            // added here.
            bits |= sessionBits;
        }

        // The checkered puts away the white, green, yellow and blue.
        if ((bits & FlagBits.Checkered) != 0)
        {
            bits &= ~0x12Eu;
        }

        // A caution puts away the yellow and the green.
        if ((bits & 0xC000) != 0)
        {
            bits &= ~0x10Cu;
        }

        // Any other session-wide flag puts away the green.
        if ((bits & SessionWideBits & ~FlagBits.Green) != 0)
        {
            bits &= ~FlagBits.Green;
        }

        // The live-race rule runs last, so a checkered flag that was just derived also drops the
        // one-to-green.
        bits = LiveOnly(bits, snap);

        List<string> result = ViewedCarFlagNames
            .Where(f => (bits & f.Bit) != 0)
            .Select(f => f.Name)
            .ToList();

        // Every change of the viewed car's shown flags is logged once.
        var key = $"{car.CarIdx}|{car.Flags:X}|{snap.SessionFlags:X}|{snap.SessionState}|{string.Join(",", result)}";
        if (key != _lastFlagLog)
        {
            _lastFlagLog = key;
            _logger.LogInformation(
                "Flags: camera on {Driver} (car {CarIdx}): car flags 0x{CarFlags:X}, session flags 0x{SessionFlags:X}, session state {State}, replay {Replay}, leader on lap {LeaderLap}, laps left {LapsLeft}, time left {TimeLeft:0}s -> showing [{Shown}] (from {Source})",
                _state.DriverName(car.CarIdx), car.CarIdx, car.Flags, snap.SessionFlags, snap.SessionState,
                _state.IsReplay, snap.Running.FirstOrDefault()?.Lap, snap.LapsRemaining, snap.SessionTimeRemaining,
                string.Join(", ", result), source);
        }

        return result;
    }

    // Where the pace car was last seen moving from, and when: it counts as out only while it is on
    // track, off pit road and has moved more than a few metres in the last four seconds.
    private float _paceMovedFrom;
    private DateTime _paceMovedAt;

    private bool PaceCarOut(RaceSnapshot snap)
    {
        if (snap.PaceCar is not { } pace)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        // A negative value means no reference point yet. The first call takes the pace car's
        // current place as the reference, so it does not count as moving.
        if (_paceMovedFrom < 0)
        {
            _paceMovedFrom = pace.LapDistPct;
        }

        var movedFromRef = Math.Abs(pace.LapDistPct - _paceMovedFrom);
        // Movement is measured the short way around the lap, so 0.99 to 0.01 counts as 0.02 of a
        // lap. On a track of unknown or short length, 1000 m is assumed.
        var movedMetres = Math.Min(movedFromRef, 1 - movedFromRef) * Math.Max(_state.TrackLengthMeters, 1000);
        if (movedMetres > 3)
        {
            _paceMovedFrom = pace.LapDistPct;
            _paceMovedAt = now;
        }

        // The pace car counts as moving for four seconds after its last move of more than 3 m.
        // _paceMovedAt starts at MinValue, so it reads as still until it first moves.
        var moving = now - _paceMovedAt < TimeSpan.FromSeconds(4);
        var surface = pace.TrackSurface switch
        {
            TrackSurface.NotInWorld => "not in world",
            TrackSurface.OffTrack => "off track",
            TrackSurface.InPitStall => "in pit stall",
            TrackSurface.ApproachingPits => "approaching pits",
            TrackSurface.OnTrack => "on track",
            _ => pace.TrackSurface.ToString(),
        };

        var paceOut = !pace.OnPitRoad && pace.TrackSurface == TrackSurface.OnTrack && moving;
        var key = $"{pace.OnPitRoad}|{pace.TrackSurface}|{moving}";
        if (key != _lastPaceLog)
        {
            _lastPaceLog = key;
            _logger.LogInformation(
                "Pace car: {Surface}, on pit road {PitRoad}, moving {Moving} at {Pct:0.000} of the lap -> {Out}",
                surface, pace.OnPitRoad, moving, pace.LapDistPct, paceOut ? "out on track" : "not out");
        }

        return paceOut;
    }

    /// <summary>The one-to-green only means something while a race is live: past racing, under
    /// the checkered or outside a race it is dropped.</summary>
    private uint LiveOnly(uint bits, RaceSnapshot snap)
    {
        // Past the racing state, under the checkered, or outside a race, the one-to-green bit is
        // cleared.
        if (snap.SessionState > SessionState.Racing || (bits & FlagBits.Checkered) != 0u || !_state.IsRaceSession)
        {
            bits &= ~FlagBits.OneLapToGreen;
        }

        return bits;
    }

    /// <summary>The session flags worked out from the race itself when the session reports none:
    /// green while racing, the caution while the pace car is out, the white once the leader is on
    /// the last lap (or, in a timed race, has crossed the line after the clock ran out), the
    /// checkered for those who have finished.</summary>
    private uint DerivedFlags(CarState car, RaceSnapshot snap)
    {
        // Outside a race only green while racing and checkered afterwards are derived. There is
        // never a white or a caution.
        if (!_state.IsRaceSession)
        {
            return snap.SessionState switch
            {
                SessionState.Racing => FlagBits.Green,
                > SessionState.Racing => FlagBits.Checkered,
                _ => 0u,
            };
        }

        if (snap.SessionState < SessionState.Racing)
        {
            return 0;
        }

        // A driver who has finished sees the checkered.
        if (_state.Finished.ContainsKey(car.CarIdx))
        {
            return FlagBits.Checkered;
        }

        if (snap.SessionState > SessionState.Racing)
        {
            // The race is over: a classified driver still running sees the white.
            return car.Position > 0 || _state.RacePositions.ContainsKey(car.CarIdx) ? FlagBits.White : 0u;
        }

        // The caution while the pace car is out on the racing surface.
        if (PaceCarOut(snap))
        {
            return FlagBits.Caution;
        }

        var session = _state.SessionOf(snap);
        var leader = snap.Running.FirstOrDefault();
        if (leader is null)
        {
            return FlagBits.Green;
        }

        // Laps races: the white shows once the leader is on the last lap.
        if (session?.Laps is { } raceLaps)
        {
            if (leader.Lap < raceLaps)
            {
                return FlagBits.Green;
            }

            return leader.Lap >= raceLaps ? FlagBits.White : 0;
        }

        // Timed races: once the clock has run out, the white shows when the leader next crosses the line.
        if (session?.TimeSeconds is not null && snap.SessionTimeRemaining <= 0)
        {
            // The leader's lap is recorded once per session when the clock first reads zero. Later
            // calls compare against that lap, so the white appears on the next lap the leader
            // starts.
            if (_clockOutSession != snap.SessionNum)
            {
                _clockOutSession = snap.SessionNum;
                _leaderLapAtClockOut = leader.Lap;
                _logger.LogInformation("Flags: the race clock has run out with {Leader} on lap {Lap}; white flag when they next cross the line", _state.DriverName(leader.CarIdx), leader.Lap);
            }

            return leader.Lap > _leaderLapAtClockOut ? FlagBits.White : FlagBits.Green;
        }

        return FlagBits.Green;
    }

    /// <summary>A driver's lap pace: their best lap, else their last lap, else the driver's
    /// estimated lap time; 0 when none is known.</summary>
    private static double LapSeconds(CarState c, DriverInfo? d)
    {
        // Lap times of 5 s or less are treated as unset.
        return c.BestLapTime > 5 ? c.BestLapTime : c.LastLapTime > 5 ? c.LastLapTime : d is not null && d.EstLapTime > 5 ? d.EstLapTime : 0;
    }

    private static string StatusOf(CarState c)
    {
        return c.OnPitRoad ? "pit" : c.TrackSurface switch
        {
            TrackSurface.NotInWorld => "out",
            TrackSurface.OffTrack => "off",
            TrackSurface.InPitStall or TrackSurface.ApproachingPits => "pit",
            _ => "track",
        };
    }

    // The cars nearest the reference car on track, ahead first, with their gaps.
    private List<RelativeView> BuildRelative(RaceSnapshot snap, int refIdx, double trackLen)
    {
        if (snap.Cars.FirstOrDefault(c => c.CarIdx == refIdx) is not { } me)
        {
            return [];
        }

        var drivers = _state.Drivers;
        // Best lap, then last lap, then the driver's estimate over 5 s. Failing all of those, 90 s
        // is assumed so that gaps can still be worked out.
        var estLap = me.BestLapTime > 0 ? me.BestLapTime
            : me.LastLapTime > 0 ? me.LastLapTime
            : drivers.TryGetValue(refIdx, out var d0) && d0.EstLapTime > 5
                ? d0.EstLapTime
                : 90f;

        // Cars that are not in the world are left out of the nearby list.
        return snap.Cars.Where(c => c.CarIdx != refIdx && c.TrackSurface >= 0).Select(c =>
            {
                var d = c.LapDistPct - me.LapDistPct;
                // The lap difference is wrapped into -0.5 to 0.5, so a car 0.8 of a lap ahead is
                // treated as 0.2 of a lap behind.
                if (d > 0.5f)
                {
                    d -= 1;
                }

                if (d < -0.5f)
                {
                    d += 1;
                }

                // The estimated-time gap, wrapped by a lap to agree with which side the other car is on.
                double time = c.EstTime - me.EstTime;
                if (d > 0 && time < 0)
                {
                    time += estLap;
                }

                if (d < 0 && time > 0)
                {
                    time -= estLap;
                }

                // Without estimated times, or when they disagree with the track distance, the
                // distance gap is taken instead.
                var distance = d * estLap;
                // Sign checks and a factor-of-three window reject estimated times that wrapped
                // wrongly or went stale. A zero distance with a nonzero time also fails the sign
                // check.
                if ((c.EstTime == 0 && me.EstTime == 0) || Math.Sign(time) != Math.Sign(distance) ||
                    (Math.Abs(distance) > 0.1 && (Math.Abs(time) < Math.Abs(distance) / 3 || Math.Abs(time) > Math.Abs(distance) * 3)))
                {
                    time = distance;
                }

                // Lapped cars compare by how far around the race they are, not by where they sit on the
                // referenced car's lap.
                var overLaps = c.LapCompleted >= 0 && me.LapCompleted >= 0
                    ? (int)Math.Round(c.TotalDistance - me.TotalDistance - d)
                    : 0;
                return new RelativeView(c.CarIdx, d, d * trackLen, time, overLaps);
            })
            .OrderBy(r => Math.Abs(r.DeltaPct))
            .Take(MaxNearbyCars)
            .OrderByDescending(r => r.DeltaPct)
            .ToList();
    }

    /// <summary>The league's configured session title, else the session's own name when it is
    /// neither a standard session name nor the session type.</summary>
    private string? SessionTitle()
    {
        if (!string.IsNullOrWhiteSpace(_league.Value.SessionTitle))
        {
            return _league.Value.SessionTitle.Trim();
        }

        var named = _state.SessionName.Trim();
        if (named.Length == 0)
        {
            return null;
        }

        // Names are compared in upper case, so "Race" counts as a standard name and is hidden.
        return _standardSessionNames.Contains(named.ToUpperInvariant())
               || named.Equals(_state.SessionType, StringComparison.OrdinalIgnoreCase)
            ? null
            : named;
    }

    private static readonly string[] _standardSessionNames =
        ["PRACTICE", "QUALIFY", "QUALIFYING", "RACE", "WARMUP", "TESTING", "OFFLINE TESTING", "LONE QUALIFY", "OPEN QUALIFY"];

    private static readonly string[] SessionStates =
        ["Invalid", "Get in car", "Warmup", "Parade laps", "Racing", "Checkered", "Cool down"];

    // Flag meanings the viewer can act on, in priority order.
    private static readonly (uint Bit, string Name)[] FlagNames =
    [
        (0x00001, "checkered"),
        (0x00002, "white"),
        (0x00004, "green"),
        (0x00008, "yellow"),
        (0x00010, "red"),
        (0x00040, "debris"),
        (0x00100, "yellow"),
        (0x00200, "one-to-green"),
        (0x04000, "caution"),
        (0x08000, "caution"),
    ];

    private static readonly (uint Bit, string Name)[] CarFlagNames =
    [
        (0x00020, "blue"),
        (0x10000, "black"),
        (0x100000, "meatball"),
        (0x80000, "furled"),
        (0x20000, "dq"),
    ];

    // The flags shown for the viewed car, in priority order.
    private static readonly (uint Bit, string Name)[] ViewedCarFlagNames =
    [
        (0x00010, "red"),
        (0x20000, "dq"),
        (0x10000, "black"),
        (0x100000, "meatball"),
        (0x80000, "furled"),
        (0x00001, "checkered"),
        (0x00002, "white"),
        (0xC000, "caution"),
        (0x108, "yellow"),
        (0x40, "debris"),
        (0x200, "one-to-green"),
        (0x20, "blue"),
        (0x00004, "green"),
    ];
}
