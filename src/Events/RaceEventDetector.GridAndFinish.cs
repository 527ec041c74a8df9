using Microsoft.Extensions.Hosting;
using evneRix.Telemetry;
namespace evneRix.Events;

public sealed partial class RaceEventDetector : BackgroundService
{
    private void DetectPreRace(RaceSnapshot cur, double t)
    {
        if (!_state.IsRaceSession || cur.SessionState is < SessionState.GetInCar or > SessionState.ParadeLaps) // not a race session, or the race is already under way
        { _state.GridWalk = null; return; }
        var onTrack = cur.Cars.Where(c => !c.OnPitRoad && c.TrackSurface is TrackSurface.OffTrack or TrackSurface.OnTrack).ToList();
        // Warm-up needs at least two cars on track and at least half of them above 5 in the speed
        // table, so one car moving off alone does not start the parade call.
        bool warmup = onTrack.Count >= 2 && onTrack.Count(c => _state.Speeds.GetValueOrDefault(c.CarIdx) > 5f) * 2 >= onTrack.Count;
        static string Q(GridSlot s) => s.QualifyTime > 0 ? $" (qualified {LapTime.Format(s.QualifyTime, 1)})" : "";

        var order = GridOrder(cur, onTrack);
        if (cur.SessionState == SessionState.ParadeLaps && warmup && !_paradeCalled)
        {
            // The parade lap is under way: name whoever starts from the front of the grid.
            _paradeCalled = true;
            int leader = order.Count > 0 ? order[0].CarIdx : -1;
            Emit(new RaceEvent(RaceEventType.ParadeLap, 9, leader >= 0 ? $"The field rolls away behind the pace car to begin the parade lap, {_state.DriverName(leader)} leading them away from pole!" : "The field rolls away behind the pace car to begin the parade lap!", leader, -1, t, true, 15));
        }
        // After the parade call, or with fewer than two cars, there is no grid to walk.
        if (_paradeCalled || order.Count < 2) { _state.GridWalk = null; return; }

        // Shows the row last called while waiting; it is -1 before the first row.
        _state.GridWalk = new GridWalk(order, _nextGridRow - 1);
        double sinceCall = t - _lastGridRowAt;
        // Rows are spaced by the configured interval, squeezed when the session clock runs short so the
        // walk ends a few seconds before the session does; rows that could not be fitted are not called.
        double spacing = _league.Value.GridRowSeconds;
        // Rows still to call, at least 1 so the spacing division never divides by zero. Nine cars
        // make (9 + 1) / 2 = 5 rows, the last holding one car.
        int remainingRows = Math.Max(1, (order.Count + 1) / 2 - _nextGridRow);
        // With 300 s left, 8 rows to go and a 20 s setting, spacing is (300 - 8) / 8 = 36.5 s,
        // clamped to 20 s; with 40 s left it becomes (40 - 8) / 8 = 4 s. It never drops below 3.5
        // s or rises above the configured interval.
        if (cur.SessionTimeRemaining is > 0 and < 3600) spacing = Math.Clamp((cur.SessionTimeRemaining - 8) / remainingRows, 3.5, spacing);
        // Stops once every row is called, since row r holds grid slots 2r and 2r+1.
        if (_nextGridRow * 2 >= order.Count || sinceCall < spacing) return;
        // Don't start another row while the last one is still being said.
        if (_nextGridRow > 0 && _state.GridRowOnAir < _nextGridRow - 1 && sinceCall < spacing * 2.5) return;

        int row = _nextGridRow++;
        _lastGridRowAt = t;
        _state.GridWalk = new GridWalk(order, row);
        int rows = (order.Count + 1) / 2;
        var first = order[row * 2];
        var second = row * 2 + 1 < order.Count ? order[row * 2 + 1] : null;
        string rowName = row == 0 ? "The front row"
            : row == rows - 1 ? $"Row {row + 1}, the back row of the grid"
            : $"Row {row + 1} of the grid";
        string lineup = row == 0
            ? $"{_state.DriverName(first.CarIdx)} on pole{Q(first)}" + (second is null ? "" : $", alongside {_state.DriverName(second.CarIdx)} in P2{Q(second)}")
            : $"{_state.DriverName(first.CarIdx)} starts P{first.Position}{Q(first)}" + (second is null ? "" : $" alongside {_state.DriverName(second.CarIdx)} in P{second.Position}{Q(second)}");

        // Row 0 and the last row are always coloured; middle rows only when GridRowWorthComment
        // finds something in them.
        Emit(new RaceEvent(RaceEventType.GridRow, 8, $"Grid walk, row {row + 1} of {rows}. {rowName}: {lineup}.", first.CarIdx, second?.CarIdx ?? -1, t, true, _league.Value.GridRowSeconds * 3) { NoColour = !GridRowWorthComment(order, row, rows) });
    }

    private bool GridRowWorthComment(List<GridSlot> grid, int row, int rows)
    {
        if (row == 0 || row == rows - 1) return true;
        var pair = grid.Skip(row * 2).Take(2).ToList();
        // Slowest qualifying time of the row ahead is compared with the fastest of this row; 0
        // stands for no time set, so it is skipped.
        float prev = grid.Skip((row - 1) * 2).Take(2).Where(s => s.QualifyTime > 0).Select(s => s.QualifyTime).DefaultIfEmpty(0).Max();
        float cur = pair.Where(s => s.QualifyTime > 0).Select(s => s.QualifyTime).DefaultIfEmpty(0).Min();
        if (prev > 0 && cur > 0 && cur / prev > 1.01f) return true; // they qualified over 1% slower than the row ahead
        // A driver starting far from where their iRating ranks them in the field is worth a word.
        var rated = grid
            .Select((s, i) => (s.CarIdx, Pos: i, Rating: _state.Drivers.GetValueOrDefault(s.CarIdx)?.IRating ?? 0))
            .Where(x => x.Rating > 0).OrderByDescending(x => x.Rating).Select((x, rank) => (x.CarIdx, x.Pos, Rank: rank)).ToDictionary(x => x.CarIdx);
        // A car counts as out of place when its grid slot and its iRating rank differ by at least
        // 6 places, or a third of the grid when that is larger; on 30 cars that is 10 places.
        int threshold = Math.Max(6, grid.Count / 3);
        return pair.Any(s => rated.TryGetValue(s.CarIdx, out var r) && Math.Abs(r.Pos - r.Rank) >= threshold);
    }

    /// The grid as cars stand on track - the grid order filtered by who is actually here, so walking it never announces someone who has not made the session.
    private List<GridSlot> GridOrder(RaceSnapshot cur, List<CarState> onTrack)
    {
        var present = cur.Cars.Select(c => c.CarIdx).ToHashSet();
        var order = _state.Grid.Where(g => present.Contains(g.CarIdx)).ToList();
        if (order.Count == 0) // not yet confirmed - the live running order is the next best thing
            order = cur.Running.Select(c => new GridSlot(c.CarIdx, c.Position, 0)).ToList();
        if (order.Count == 0)
            order = onTrack.OrderByDescending(c => c.TotalDistance).Select((c, n) => new GridSlot(c.CarIdx, n + 1, 0)).ToList();
        // Slots are renumbered 1..n from list order, so gaps left by absent cars close up.
        return order.Select((g, n) => g with { Position = n + 1 }).ToList(); // renumbered onto the grid, not the session's running order
    }

    private void DetectPaceCar(RaceSnapshot prev, RaceSnapshot cur, double t)
    {
        var was = prev.PaceCar;
        var now = cur.PaceCar;
        // Fires only on the reading where the pace car goes from on track to pit road.
        if (was is null || now is null || !was.OnTrack || !now.OnPitRoad) return;
        if (cur.SessionState is not (SessionState.ParadeLaps or SessionState.Racing)) return; // only during the parade laps or the race itself
        // Just after the start the pace car leaving the track is not a restart.
        if (cur.SessionState == SessionState.Racing && t - _raceStartedAt < 90) return;
        string text = cur.SessionState < SessionState.Racing
            ? "The pace car pulls off into the pit lane - the field is about to be released for the start!"
            : "The pace car peels off into the pits - we're about to go back to green!";
        Emit(new RaceEvent(RaceEventType.PaceCar, 9, text, -1, -1, t, false, 12));
    }

    private void DetectFinishers(RaceSnapshot prev, RaceSnapshot cur, Dictionary<int, CarState> prevById, double t, DateTime now)
    {
        if (_winner < 0)
        {
            var leader = cur.Running.FirstOrDefault();
            if (leader is null) return;                // empty lobby, nobody to call it for
            _winner = leader.CarIdx;
            _state.Finished[leader.CarIdx] = 1;
            _finishedAt[leader.CarIdx] = t;
            _finishLaps[leader.CarIdx] = int.MaxValue;
            // The winner gets int.MaxValue laps so it always counts as ahead of every later
            // finisher, whatever lap they cross on.
            Emit(new RaceEvent(RaceEventType.Finish, 10, $"Checkered flag! {_state.DriverName(leader.CarIdx)} crosses the line to win the race!", leader.CarIdx, -1, t, true, 20));
        }

        // Cars that crossed the line since the last reading, most laps and furthest round first.
        var crossed = cur.Cars
            .Where(c => !_state.Finished.ContainsKey(c.CarIdx) && prevById.TryGetValue(c.CarIdx, out var o) && c.LapCompleted > o.LapCompleted && c.LapCompleted > 0)
            .OrderByDescending(c => c.LapCompleted).ThenByDescending(c => c.TotalDistance).ToList();
        var crossingIds = crossed.Select(c => c.CarIdx).ToHashSet();
        foreach (var car in crossed)
        {
            int lap = car.LapCompleted;
            // Finishing position is one more than the cars still running on at least as many laps,
            // plus those already in on at least as many laps. Cars crossing in this same reading
            // are left out, so their order comes only from the sort above.
            var ahead = cur.Cars.Where(o => !_state.Finished.ContainsKey(o.CarIdx) && !crossingIds.Contains(o.CarIdx)
                                            && (o.Position > 0 || _state.RacePositions.ContainsKey(o.CarIdx)) && o.LapCompleted >= lap)
                .Select(o => o.CarIdx).Concat(_finishLaps.Where(kv => kv.Value >= lap).Select(kv => kv.Key)).ToHashSet();
            int pos = ahead.Count + 1;
            // A car in earlier on fewer laps is pushed back one place per car finishing ahead of
            // it; _countedAhead stops the same car pushing it twice.
            foreach (var (finisher, laps) in _finishLaps.ToList())
                if (laps < lap && _state.Finished.TryGetValue(finisher, out int p) && p >= pos && !(_countedAhead.TryGetValue(finisher, out var seen) && seen.Contains(car.CarIdx)))
                {
                    // A car already in on fewer laps and placed at or behind this one drops a place,
                    // once for each car that finishes ahead of it.
                    _state.Finished[finisher] = p + 1;
                    (_countedAhead.TryGetValue(finisher, out var set) ? set : (_countedAhead[finisher] = new())).Add(car.CarIdx);
                }
            // Kept so that a car already counted ahead at this finish is not counted again if this
            // car is later pushed back.
            _countedAhead[car.CarIdx] = ahead;
            _state.Finished[car.CarIdx] = pos;
            _finishedAt[car.CarIdx] = t;
            _finishLaps[car.CarIdx] = lap;
            Emit(new RaceEvent(RaceEventType.FinishLine, pos <= 3 ? 8 : 7, $"{_state.DriverName(car.CarIdx)} crosses the finish line to take P{pos}{(pos <= 3 ? " - a podium finish!" : "")}", car.CarIdx, -1, t, true, 600));
        }

        if (_summaryDone) return;

        // Wait until every car still to finish has been stopped for good.
        if (_state.YetToFinish(cur).Count(c => !_stops.TryGetValue(c.CarIdx, out var st) || t - st.At < StoppedForGoodSeconds) > 0) return;

        _summaryDone = true;
        _state.ResultsIn = true;
        var highlights = Highlights();
        string summary = Summarize(cur);
        if (highlights.Count > 0)
            summary += " Biggest moments of the race: " + string.Join("; ", highlights.Select(h => (h.Lap > 0 ? $"lap {h.Lap}, " : "") + h.Description.TrimEnd('!', '.'))) + ".";
        Emit(new RaceEvent(RaceEventType.RaceSummary, 8, summary, -1, -1, t, true, 300, Highlights: highlights));
    }

    private List<RaceHighlight> Highlights()
    {
        // Highest-interest moments first, at most five, skipping any within a minute of a chosen one with the same cars.
        var chosen = new List<(RaceEvent E, int Lap, string Detail)>();
        foreach (var m in _moments.OrderByDescending(m => m.Event.Interest).ThenBy(m => m.Event.SessionTime))
        {
            if (chosen.Count >= MaxHighlights) break;
            // Two moments sharing a car within 60 s count as one; the one kept is the
            // higher-interest or earlier.
            if (chosen.Any(p => Math.Abs(p.E.SessionTime - m.Event.SessionTime) < HighlightGapSeconds && p.E.Cars.Intersect(m.Event.Cars).Any())) continue;
            if (chosen.Count(p => p.Lap == m.Lap) < MaxHighlightsPerLap) chosen.Add(m); // no more than two on one lap
        }
        // The moments are picked by interest, then told in race order.
        return chosen.OrderBy(p => p.E.SessionTime)
            .Select(p => new RaceHighlight(p.E.Type, p.E.Description, p.E.CarIdx, p.E.OtherCarIdx, p.Lap, p.E.Interest, p.E, p.Detail))
            .ToList();
    }
}
