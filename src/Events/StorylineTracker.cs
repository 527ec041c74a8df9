using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
/// Finds storylines — the narrative threads of the race as it happens — and
/// records how the field got where it is, so each storyline can say what
/// happened before now as well as what's forming.
///
/// A storyline is a climber, a slump, a fightback, a car stuck behind another
/// or a whole train of them, a chase, the fight for the lead and who has the
/// pace right now. Each carries a score, so the most interesting come first.
///
/// Update() runs on the telemetry pump: the bookkeeping happens on every call,
/// the storylines are rebuilt at most once every couple of seconds, and only
/// while the race is racing. Note() is fed each mishap the adapter detects.
/// </summary>
public sealed class StorylineTracker
{
    private readonly RaceState _state;

    public StorylineTracker(RaceState state) => _state = state;

    // Within this of the car ahead counts as being stuck behind it...
    private const double StuckGapSeconds = 1.0;
    // ...clear of it for this long and it's over...
    private const double StuckBreakSeconds = 6.0;
    // ...and not talked about until it has been going on this long.
    private const double StuckMinLaps = 1.5;

    // Two things that happen twenty seconds apart are the same moment, as far
    // as a narrative goes.
    private const double SameMomentSeconds = 20;
    // Storylines are rebuilt at most this often.
    private const double BuildEverySeconds = 2.0;

    // A lap counts towards a car's pace only within this of its own best lap,
    // so laps spoilt by traffic, a pit stop or a mishap drop out rather than
    // being averaged in.
    private const float PaceLapMargin = 1.07f;
    // ...and over how many of those laps? Quick enough to mean "right now."
    private const int PaceLaps = 3;
    // How much quicker than the leader someone must have been, on average, for
    // it to be a story rather than bookkeeping.
    private const double PaceEdgeSeconds = 0.2;
    private const int MinLeaderLaps = 2;

    // The caution flags, held and waving: the field bunches up behind the pace
    // car, which is no battle.
    private const uint CautionFlags = FlagBits.Caution | FlagBits.CautionWaving;

    // ---------------------------------------------------------------------
    // What has happened so far
    // ---------------------------------------------------------------------

    /// <summary>Running position each car was first seen in (multi-class: own class).</summary>
    private readonly Dictionary<int, int> _firstSeen = new();
    /// <summary>Worst running position each car has been seen in, and when.</summary>
    private readonly Dictionary<int, (int Position, double At)> _worst = new();

    /// <summary>Cars running close behind the car ahead, by the car behind.</summary>
    private readonly Dictionary<int, Stuck> _stuck = new();
    /// <summary>
    /// Last laps per car, oldest first, capped - for "who has the pace right
    /// now".
    /// </summary>
    private readonly Dictionary<int, List<float>> _laps = new();
    /// <summary>
    /// A lap just completed whose lap time may not have been updated yet -
    /// waiting until the time changes, or a couple of seconds have passed.
    /// </summary>
    private readonly Dictionary<int, (int Lap, double Seen, float Time)> _lapDue = new();
    /// <summary>The lap count each car was last seen at, to spot a new one landing.</summary>
    private readonly Dictionary<int, int> _lapCount = new();
    private const double LapTimeWaitSeconds = 2.0;

    private readonly Dictionary<int, int> _lapsLed = new();
    private int _lapLeader = -1;
    /// <summary>Laps the leader had completed at the last look.</summary>
    private int _leaderLaps = -1;
    private int _leadChanges;
    /// <summary>Pit stops per car, counted on entering pit road.</summary>
    private readonly Dictionary<int, int> _pitStops = new();
    private readonly HashSet<int> _inPits = new();
    /// <summary>Every mishap noted, recorded as it happens — who, the lap it was on, and the event.</summary>
    private readonly List<(int CarIdx, int Lap, RaceEvent Ev)> _setbacks = new();

    /// <summary>Session time of the last build.</summary>
    private double _builtAt = double.NaN;

    /// <summary>
    /// Forget everything, and clear the storylines and the race so far from
    /// the state, so nothing is left over from a previous race.
    /// </summary>
    public void Reset()
    {
        _firstSeen.Clear();
        _worst.Clear();
        _stuck.Clear();
        _laps.Clear();
        _lapDue.Clear();
        _lapCount.Clear();
        _lapsLed.Clear();
        _lapLeader = -1;
        _leaderLaps = -1;
        _leadChanges = 0;
        _pitStops.Clear();
        _inPits.Clear();
        _setbacks.Clear();
        _builtAt = double.NaN;

        // The lists are replaced only when they are not already empty. This avoids giving the
        // state a new object when there is nothing to clear.
        if (_state.Storylines.Count > 0)
        {
            _state.Storylines = Array.Empty<Storyline>();
        }
        if (_state.RaceSoFar.Count > 0)
        {
            _state.RaceSoFar = new Dictionary<int, string>();
        }
    }

    /// <summary>
    /// A mishap has just been detected. Recorded against every car involved,
    /// or, for suspected contact, against the one car it was seen on.
    /// </summary>
    public void Note(RaceEvent e, int lap)
    {
        if (!InterestScorer.IsMishap(e.Type))
        {
            return;
        }

        // Suspected contact is recorded only against the car it was seen on. Other mishaps are
        // recorded against every car involved, and negative indices are skipped.
        foreach (var carIdx in (e.SuspectedContact ? new[] { e.CarIdx } : e.Cars.ToArray()).Where(c => c >= 0))
        {
            _setbacks.Add((carIdx, lap, e));
        }
    }

    // ---------------------------------------------------------------------
    // Driving it
    // ---------------------------------------------------------------------

    /// <summary>
    /// Called from the pump with the latest snapshot. Keeps the history up to
    /// date and builds storylines while the race is racing.
    /// </summary>
    public void Update(RaceSnapshot cur, bool racing)
    {
        if (!racing)
        {
            return;
        }

        var t = cur.SessionTime;
        var multiClass = MultiClass;

        // The pace car is no part of the race.
        var running = cur.Running.Where(c => c.CarIdx != _state.PaceCarIdx).ToList();
        if (running.Count == 0)
        {
            return;
        }

        // ---- what the race is like right now: pits, laps, how far back each is ----
        foreach (var c in cur.Cars)
        {
            if (c.CarIdx == _state.PaceCarIdx)
            {
                continue;
            }
            if (c.OnPitRoad)
            {
                // HashSet.Add returns false while the car is still on pit road, so each visit to
                // pit road is counted once, on the call where the car enters it.
                if (_inPits.Add(c.CarIdx))
                {
                    _pitStops[c.CarIdx] = _pitStops.GetValueOrDefault(c.CarIdx) + 1;
                }
            }
            else
            {
                _inPits.Remove(c.CarIdx);
            }

            // A new lap completed: its lap time can lag the lap count, so note
            // the time as it stands and wait for it to change.
            if (_lapCount.TryGetValue(c.CarIdx, out var lastLapCount) && c.LapCompleted > lastLapCount)
            {
                _lapDue[c.CarIdx] = (c.LapCompleted, t, c.LastLapTime);
            }
            _lapCount[c.CarIdx] = c.LapCompleted;

            // ...and take it once it has, or after a couple of seconds anyway.
            if (_lapDue.TryGetValue(c.CarIdx, out var due))
            {
                // The lap is taken as soon as the lap time changes, or after LapTimeWaitSeconds
                // even if it never changes. A lap that repeats the previous lap's time to the
                // digit therefore waits the full two seconds.
                if (c.LastLapTime != due.Time || t - due.Seen >= LapTimeWaitSeconds)
                {
                    _lapDue.Remove(c.CarIdx);
                    // A lap time of zero or less has nothing to say about pace and is dropped,
                    // although the due entry is still cleared.
                    if (c.LastLapTime > 0f)
                    {
                        if (!_laps.TryGetValue(c.CarIdx, out var list))
                        {
                            _laps[c.CarIdx] = list = new List<float>();
                        }
                        list.Add(c.LastLapTime);
                        // Only the last six laps are kept, which is enough for Pace. Pace looks at
                        // the last four and uses three of them.
                        if (list.Count > 6)
                        {
                            list.RemoveAt(0);
                        }
                    }
                }
            }
        }

        foreach (var c in running)
        {
            var p = Pos(c, multiClass);
            _firstSeen.TryAdd(c.CarIdx, p);
            if (!_worst.TryGetValue(c.CarIdx, out var w) || p > w.Position)
            {
                _worst[c.CarIdx] = (p, t);
            }
        }

        var leader = running[0];
        // The leader's lap count rises once for each lap. The lap is credited to whoever is
        // leading at that moment. The first lap seen only sets the baseline and is never credited.
        if (leader.LapCompleted > _leaderLaps)
        {
            if (_leaderLaps >= 0)
            {
                _lapsLed[leader.CarIdx] = _lapsLed.GetValueOrDefault(leader.CarIdx) + 1;
                // A lead change is counted only between two laps that were both credited, so a
                // pass that is undone before the leader's lap count rises is not counted.
                if (_lapLeader >= 0 && _lapLeader != leader.CarIdx)
                {
                    _leadChanges++;
                }
                _lapLeader = leader.CarIdx;
            }
            _leaderLaps = leader.LapCompleted;
        }

        // Trains get tracked on every call, not every couple of seconds: a
        // 6-second "clear" window is exactly what a 2-second cadence between
        // calls would break. The storylines themselves stay on the slower
        // clock - only the bookkeeping moves.
        TrackStuck(cur, running, multiClass, t);

        // ---- the storylines themselves ----
        if (!double.IsNaN(_builtAt) && t >= _builtAt && t - _builtAt < BuildEverySeconds)
        {
            return;
        }
        // The build time is taken before the MinLeaderLaps check, so the early laps also wait out
        // the two-second cadence.
        _builtAt = t;

        if (leader.LapCompleted < MinLeaderLaps)
        {
            return;
        }

        Build(cur, running, multiClass);
    }

    /// <summary>
    /// Keeps track of whether each pair of battling cars is still glued together
    /// — when a battle began, and when they were last close. It's a storyline
    /// only once it has lasted a while: a close gap that opens next tick was
    /// just someone in the way, not a train.
    /// </summary>
    private void TrackStuck(RaceSnapshot cur, List<CarState> running, bool multiClass, double t)
    {
        // Under caution everyone is bunched up, so no close running counts.
        if ((cur.SessionFlags & CautionFlags) != 0)
        {
            _stuck.Clear();
            return;
        }

        var alive = new HashSet<int>();
        // This starts at 1 because the overall leader has no car ahead of it.
        for (var i = 1; i < running.Count; i++)
        {
            var c = running[i];
            var ahead = AheadInClass(running, i, multiClass);
            if (ahead is null || ahead.OnPitRoad || c.OnPitRoad)
            {
                continue;
            }
            alive.Add(c.CarIdx);

            var gap = _state.Interval(ahead, c);
            var close = double.IsFinite(gap) && gap > 0 && gap <= StuckGapSeconds;

            // A different car ahead, after an overtake or a pit stop, starts a new battle, so the
            // old record is dropped rather than carried over.
            if (_stuck.TryGetValue(c.CarIdx, out var s) && s.Ahead != ahead.CarIdx)
            {
                _stuck.Remove(c.CarIdx);
                s = null;
            }

            if (close)
            {
                // A record starts only when the cars are first close, and it keeps its starting
                // distance for as long as the car ahead stays the same. Only LastClose moves
                // forward.
                s ??= _stuck[c.CarIdx] = new Stuck(ahead.CarIdx, c.TotalDistance);
                s.LastClose = t;
            }
            else if (s is not null && t - s.LastClose > StuckBreakSeconds)
            {
                _stuck.Remove(c.CarIdx);
            }
        }

        // Cars that are no longer in a pair, because they are leading the class, in the pits or
        // gone, lose their record. Without this a stale record could come back later.
        foreach (var k in _stuck.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            _stuck.Remove(k);
        }
    }

    /// <summary>
    /// Records everything worth saying about the race so far: what each driver
    /// has gone through to get where they are (_state.RaceSoFar), and the
    /// storylines as they stand right now (_state.Storylines, most interesting
    /// first).
    /// </summary>
    private void Build(RaceSnapshot cur, List<CarState> running, bool multiClass)
    {
        var lapsIn = running[0].LapCompleted;
        var lapsLeft = LapsLeft(cur, running);
        var done = lapsIn > 0 ? $" with {lapsIn} laps done" : "";
        var classLabel = multiClass ? "anyone in their class" : "anyone";

        string Ord(int pos) => multiClass ? $"P{pos} in class" : $"P{pos}";
        string Name(int idx) => _state.DriverName(idx);

        var stories = new List<Storyline>();
        var soFar = new Dictionary<int, List<string>>();

        foreach (var field in running.GroupBy(c => multiClass ? Class(c.CarIdx) : ""))
        {
            var cars = field.OrderBy(c => Pos(c, multiClass)).ToList();
            if (cars.Count < 2)
            {
                continue;
            }

            // (car, starting position, position now) per driver.
            var shape = cars.Select(c => (C: c, Start: Start(c.CarIdx, multiClass), Now: Pos(c, multiClass)))
                            .Where(x => x.Start > 0)
                            .ToList();

            // Moving up or down the order is a story only once it's a seventh
            // of the field, and never fewer than three places.
            var climbBy = Math.Max(3, (int)Math.Round(cars.Count / 7.0));
            var biggestClimb = shape.Select(x => x.Start - x.Now).DefaultIfEmpty(0).Max();
            var biggestDrop = shape.Select(x => x.Now - x.Start).DefaultIfEmpty(0).Max();

            foreach (var (car, start, now) in shape)
            {
                var carIdx = car.CarIdx;
                var who = Name(carIdx);
                var change = start - now;

                Add(soFar, carIdx, change > 0 ? $"started {Ord(start)}, up {Places(change)}"
                                 : change < 0 ? $"started {Ord(start)}, down {Places(-change)}"
                                 : $"started {Ord(start)}");

                var mishaps = Setbacks(carIdx);
                // A car with no worst position recorded falls back to where it is now, which rules
                // out the "down in" and fightback wording.
                var (worstPos, worstAt) = _worst.TryGetValue(carIdx, out var w) ? w : (now, cur.SessionTime);

                if (change >= climbBy)
                {
                    // The "biggest" tag is used only when the change is the largest in the group
                    // and no other car shares it.
                    var biggest = change == biggestClimb && shape.Count(x => x.Start - x.Now == change) == 1;
                    var tag = biggest ? "Biggest climber of the race" : "On the charge";
                    var s = $"{tag}: {who} started {Ord(start)} and is now {Ord(now)}{done}, " +
                            $"up {Places(change)}{(biggest ? $", more than {classLabel}" : "")}" +
                            (mishaps.Count > 0 ? $", despite {Words(mishaps)}" : "") +
                            (worstPos > start + 1 ? $" (and was down in {Ord(worstPos)} at one point)" : "") +
                            ".";
                    stories.Add(new Storyline("climber", $"climber:{carIdx}", new[] { carIdx },
                        30 + 8 * change + (mishaps.Count > 0 ? 12 : 0) + (biggest ? 10 : 0) + (now <= 3 ? 8 : 0), change, s));
                }
                else if (-change >= climbBy)
                {
                    var biggest = -change == biggestDrop
                                  && shape.Count(x => x.Now - x.Start == -change) == 1;
                    // The car one place ahead in this group is used for the gap phrase. If there
                    // is none, the phrase is left out.
                    var ahead = cars.FirstOrDefault(o => Pos(o, multiClass) == now - 1);
                    var pitStops = _pitStops.GetValueOrDefault(carIdx);
                    var verdict = start <= 3 ? "A day to forget" : "Going backwards";
                    var opening = $"{verdict}: {who} started {Ord(start)} but is down in {Ord(now)}{done}, " +
                                  $"{Places(-change)} lost{(biggest ? $", more than {classLabel}" : "")}" +
                                  (mishaps.Count > 0 ? $", after {Words(mishaps)}" : "") +
                                  (pitStops > 0 ? $", with {(pitStops == 1 ? "a pit stop" : $"{pitStops} pit stops")}" : "") +
                                  (ahead is not null ? GapTo(ahead, car, Ord(now - 1)) : "") +
                                  ".";
                    stories.Add(new Storyline("slump", $"slump:{carIdx}", new[] { carIdx },
                        25 + 7 * -change + (start <= 3 ? 15 : start <= cars.Count / 3 ? 8 : 0) + (biggest ? 5 : 0),
                        -change, opening));
                }
                else if (worstPos - now >= Math.Max(3, climbBy) && worstPos > start)
                {
                    // Had a bad spell and has dug back out of it - told only when
                    // there was trouble that put them down there.
                    var before = mishaps.Where(m => m.At <= worstAt + 5).ToList();
                    if (before.Count > 0)
                    {
                        var s = $"Fightback: {who} fell to {Ord(worstPos)} after {Words(before)} and has fought back to {Ord(now)}{done} " +
                                $"(started {Ord(start)}).";
                        stories.Add(new Storyline("fightback", $"fightback:{carIdx}", new[] { carIdx },
                            35 + 7 * (worstPos - now), worstPos - now, s));
                    }
                }
            }

            StuckStories(cars, multiClass, Ord, stories, soFar);
            ChaseStories(cars, multiClass, lapsLeft, Ord, stories);
            LeadStory(cars, lapsIn, multiClass, stories);
            PaceStory(cars, multiClass, Ord, stories);
        }

        _state.Storylines = stories.OrderByDescending(s => s.Score).ToList();
        _state.RaceSoFar = soFar.ToDictionary(kv => kv.Key, kv => string.Join("; ", kv.Value));
    }

    /// <summary>Storylines about who's holding who up.</summary>
    private void StuckStories(List<CarState> cars, bool multiClass, Func<int, string> Ord,
                              List<Storyline> stories, Dictionary<int, List<string>> soFar)
    {
        var byIdx = cars.ToDictionary(c => c.CarIdx);
        var laps = new Dictionary<int, double>();

        foreach (var (carIdx, s) in _stuck)
        {
            // Both cars have to be in this class group. A stuck record whose car ahead is in
            // another group, or no longer running, is left out.
            if (!byIdx.TryGetValue(carIdx, out var c) || !byIdx.ContainsKey(s.Ahead))
            {
                continue;
            }
            // TotalDistance is counted in laps, so this is how many laps the car has covered since
            // it first came close. Going from 12.4 to 14.1 gives 1.7.
            laps[carIdx] = c.TotalDistance - s.FromDistance;
            if (laps[carIdx] >= 1)
            {
                Add(soFar, carIdx, $"stuck within a second of {_state.DriverName(s.Ahead)} for {LapsWords(laps[carIdx])}");
            }
        }

        // Trains: a car close behind another that is itself close behind the next.
        var inTrain = new HashSet<int>();
        // The back of a train is a car that someone has been stuck behind for at least
        // StuckMinLaps while not being stuck itself, so each train is told once, from its front.
        foreach (var back in cars.Where(c => laps.Any(kv => kv.Value >= StuckMinLaps && _stuck[kv.Key].Ahead == c.CarIdx)
                                             && !(laps.TryGetValue(c.CarIdx, out var l) && l >= StuckMinLaps)))
        {
            var chain = new List<int>();
            int at = back.CarIdx;
            while (true)
            {
                // A default pair has Value 0, so a missing link ends the walk; every link followed
                // has Value of at least StuckMinLaps. The walk relies on each stuck car pointing
                // at a different car ahead, which keeps it from looping.
                var nxt = laps.FirstOrDefault(kv => kv.Value >= StuckMinLaps && _stuck[kv.Key].Ahead == at);
                if (nxt.Value <= 0)
                {
                    break;
                }
                chain.Add(nxt.Key);
                at = nxt.Key;
            }
            // A train needs at least two cars held up behind the back car, so one car stuck behind
            // another is told as a plain "stuck" story further down.
            if (chain.Count >= 2)
            {
                // A train has lasted only as long as its shortest link. With links of 3.2 and 1.8
                // laps, for example, it is "about 2 laps".
                var trainLaps = chain.Min(i => laps[i]);
                inTrain.UnionWith(chain);
                var s = $"A train: {_state.DriverName(back.CarIdx)} in {Ord(Pos(back, multiClass))} is holding up {Names(chain)}, " +
                        $"all within a second of each other for {LapsWords(trainLaps)} now.";
                stories.Add(new Storyline("train", $"train:{back.CarIdx}", new[] { back.CarIdx }.Concat(chain).ToArray(),
                    40 + 10 * chain.Count + 5 * Math.Min(trainLaps, 6) + (Pos(back, multiClass) <= 3 ? 10 : 0), (int)trainLaps, s));
            }
        }

        // Cars already told as part of a train are skipped here so the same cars are not told
        // twice.
        foreach (var (stuckIdx, stuckLaps) in laps)
        {
            if (stuckLaps < StuckMinLaps || inTrain.Contains(stuckIdx))
            {
                continue;
            }
            var c = byIdx[stuckIdx];
            var ahead = byIdx[_stuck[stuckIdx].Ahead];
            var who = _state.DriverName(c.CarIdx);
            var aheadName = _state.DriverName(ahead.CarIdx);
            // Whether the best laps say the pace is there to get past.
            var pace = "";
            if (c.BestLapTime > 0f && ahead.BestLapTime > 0f)
            {
                var quicker = ahead.BestLapTime - c.BestLapTime;
                pace = quicker >= 0.15
                    ? $"; {who}'s best lap is {quicker:0.0}s quicker than {aheadName}'s, so the pace is there"
                    : quicker <= -0.15
                        ? $"; {aheadName}'s best lap is {-quicker:0.0}s quicker than {who}'s"
                        : "";
            }
            var pos = Pos(ahead, multiClass);
            var s = $"Stuck: {who} has been within a second of {aheadName} for {LapsWords(stuckLaps)} now without finding a way past, in the fight for {Ord(pos)}{pace}.";
            stories.Add(new Storyline("stuck", $"stuck:{c.CarIdx}:{ahead.CarIdx}", new[] { c.CarIdx, ahead.CarIdx },
                30 + 10 * Math.Min(stuckLaps, 6) + (pos <= 3 ? 12 : 0), (int)stuckLaps, s));
        }
    }

    /// <summary>
    /// Storylines about a car reeling in the one ahead of it, from the gap
    /// trends. Only when the gap is closing steadily over a couple of laps and
    /// is neither already close nor too big to matter.
    /// </summary>
    private void ChaseStories(List<CarState> cars, bool multiClass, double? lapsLeft, Func<int, string> Ord, List<Storyline> stories)
    {
        var byIdx = cars.ToDictionary(c => c.CarIdx);
        foreach (var g in _state.Gaps.Values)
        {
            // A chase is told only if the gap has been tracked over two laps or more and has
            // closed on at least two in a row at 0.15s a lap or faster. The gap must also be more
            // than 1.5s and no more than 15s.
            if (g.Laps < 2 || g.Streak < 2 || g.PerLap < 0.15 || g.Gap <= 1.5 || g.Gap > 15)
            {
                continue;
            }
            if (!byIdx.TryGetValue(g.CarIdx, out var chaser) || !byIdx.TryGetValue(g.AheadIdx, out var ahead))
            {
                continue;
            }

            // With a 4.0s gap closing at 0.5s a lap, this gives 8 laps. It is never less than 1.
            var lapsToClose = Math.Max(1, Math.Ceiling(g.Gap / g.PerLap));
            // When the number of laps left is unknown, the chase always counts as closing in time.
            var inTime = lapsLeft is not { } left || lapsToClose <= left - 1;
            var verdict = lapsLeft is { } l
                ? lapsToClose <= l - 1 ? $"at that rate they'll be together in about {lapsToClose:0} laps, with {l:0} to go"
                : lapsToClose <= l + 1 ? $"at that rate it will go right down to the last lap ({l:0} to go)"
                : $"at that rate it would take about {lapsToClose:0} laps and there are only {l:0} left, so it isn't enough unless something changes"
                : $"at that rate they'll be together in about {lapsToClose:0} laps";

            var pos = Pos(ahead, multiClass);
            var s = $"The chase: {_state.DriverName(chaser.CarIdx)} is {g.Gap:0.0}s behind {_state.DriverName(ahead.CarIdx)} in the fight for {Ord(pos)} " +
                    $"and has taken about {g.PerLap:0.0}s a lap out of them over the last {g.Laps} laps; {verdict}.";
            stories.Add(new Storyline("chase", $"chase:{chaser.CarIdx}:{ahead.CarIdx}", new[] { chaser.CarIdx, ahead.CarIdx },
                25 + (pos == 1 ? 25 : pos <= 3 ? 15 : pos <= 6 ? 5 : 0) + (inTime ? 10 : 0), 0, s));
        }
    }

    /// <summary>The story of the race at the front: who, by how much, for how long, and how it's trending.</summary>
    private void LeadStory(List<CarState> cars, int lapsIn, bool multiClass, List<Storyline> stories)
    {
        var leader = cars[0];
        var chaser = cars[1];
        var gap = _state.Interval(leader, chaser);
        // A gap that is not finite, or is zero or less, cannot be told, so no lead story is given.
        if (!double.IsFinite(gap) || gap <= 0)
        {
            return;
        }

        var who = _state.DriverName(leader.CarIdx);
        var by = _state.DriverName(chaser.CarIdx);

        var parts = new List<string> { $"{who} leads{(multiClass ? " their class" : "")} by {gap:0.0}s from {by}" };
        var score = 15d;

        // Laps led and lead changes are counted only for the overall leader, so they are left out
        // in multi-class races.
        if (!multiClass && lapsIn >= 3)
        {
            var led = _lapsLed.GetValueOrDefault(leader.CarIdx);
            // Laps led can match lapsIn only when tracking began by the leader's first lap. If
            // tracking began later, "led every lap" is never said.
            if (led >= lapsIn)
            {
                parts.Add("and has led every lap");
                score += lapsIn >= 5 ? 8 : 0;
            }
            else if (led > 0)
            {
                parts.Add($"having led {led} of the {lapsIn} laps so far");
            }
            if (_leadChanges >= 2)
            {
                parts.Add($"the lead has changed hands {_leadChanges} times");
                score += 4 * Math.Min(_leadChanges, 5);
            }
        }

        if (_state.Gaps.TryGetValue(chaser.CarIdx, out var g) && g.AheadIdx == leader.CarIdx && g.Laps >= 2
            && Math.Abs(g.PerLap) >= 0.1)
        {
            if (g.PerLap > 0)
            {
                parts.Add($"{by} has taken {g.Gained:0.0}s out of the lead over the last {g.Laps} laps");
                score += 12;
            }
            else
            {
                parts.Add($"the lead has grown by {-g.Gained:0.0}s over the last {g.Laps} laps");
                score += gap > 3 ? 5 : 0;
            }
        }
        // A lead of less than 1.5 seconds scores higher.
        if (gap < 1.5)
        {
            score += 8;
        }

        var s = "The lead: " + string.Join(", ", parts) + ".";
        stories.Add(new Storyline("lead", $"lead:{leader.CarIdx}", new[] { leader.CarIdx, chaser.CarIdx }, score, _leadChanges, s));
    }

    /// <summary>
    /// Who has the pace right now: the quickest car over its last few clean
    /// laps. A story when that's someone other than the leader by a real
    /// margin, or the leader clearly quicker than everyone else.
    /// </summary>
    private void PaceStory(List<CarState> cars, bool multiClass, Func<int, string> Ord, List<Storyline> stories)
    {
        var rated = cars.Select(c => (Car: c, Pace: Pace(c)))
                        .Where(x => x.Pace is not null)
                        .Select(x => (x.Car, Pace: x.Pace!.Value))
                        .ToList();
        // At least PaceLaps cars need a pace, and the leader must have one too. Otherwise there is
        // no lead pace to compare against.
        if (rated.Count < PaceLaps || Pace(cars[0]) is not { } leadersPace)
        {
            return;
        }

        var (fastest, pace) = rated.MinBy(x => x.Pace);

        var who = _state.DriverName(cars[0].CarIdx);
        if (fastest.CarIdx != cars[0].CarIdx)
        {
            var edge = leadersPace - pace;
            if (edge < PaceEdgeSeconds)
            {
                return;
            }
            var s = $"Quickest on track right now: {_state.DriverName(fastest.CarIdx)} in {Ord(Pos(fastest, multiClass))} " +
                    $"has been about {edge:0.0}s a lap faster than leader {who} " +
                    $"over the last {PaceLaps} laps.";
            stories.Add(new Storyline("pace", $"pace:{fastest.CarIdx}", new[] { fastest.CarIdx, cars[0].CarIdx },
                20 + Math.Min(20, edge * 40) + (Pos(fastest, multiClass) <= 5 ? 5 : 0), (int)(edge * 10), s));
            return;
        }

        // The leader is the quickest: only worth saying when clearly so.
        var rest = rated.Where(x => x.Car.CarIdx != fastest.CarIdx)
                        .Select(x => x.Pace)
                        .DefaultIfEmpty(0d)
                        .Min();
        // The leader is told as quickest only when every other rated car is at least 0.3s a lap
        // slower.
        if (rest > 0 && rest - pace >= 0.3)
        {
            stories.Add(
                new Storyline(
                    "pace",
                    $"pace:{fastest.CarIdx}",
                    new[] { fastest.CarIdx },
                    20,
                    (int)((rest - pace) * 10),
                    $"Quickest on track right now: the leader, {who}, " +
                    $"has been about {rest - pace:0.0}s a lap faster than anyone else " +
                    $"over the last {PaceLaps} laps."));
        }
    }

    /// <summary>
    /// This car's pace for right now: the average of its last few clean laps,
    /// or null when its lap times don't say anything yet - too few of them
    /// within reach of its best lap.
    /// </summary>
    private double? Pace(CarState c)
    {
        if (!_laps.TryGetValue(c.CarIdx, out var all) || c.BestLapTime <= 0)
        {
            return null;
        }
        // Out of the last four laps, the ones more than 7% slower than the car's best are dropped.
        // With a best of 90.0s, that means laps over 96.3s. Three clean laps are needed, so one
        // bad lap among the four still leaves a pace.
        var recent = all.TakeLast(4).Where(x => x <= c.BestLapTime * PaceLapMargin).TakeLast(PaceLaps).ToList();
        return recent.Count < PaceLaps ? null : recent.Average();
    }

    // ---------------------------------------------------------------------
    // Snapshot-reading helpers
    // ---------------------------------------------------------------------

    private double? LapsLeft(RaceSnapshot cur, List<CarState> running)
    {
        var (remainingLaps, remainingTime) = _state.Remaining(cur);
        if (remainingLaps is { } l)
        {
            return l;
        }
        if (remainingTime is not { } secondsLeft)
        {
            return null;
        }
        // Only a clock to go on, so work it out from how long each lap is
        // taking the leader: their pace, or 2% over their best lap when there
        // is no pace yet.
        var pace = Pace(running[0]) ?? (running[0].BestLapTime > 0 ? running[0].BestLapTime * 1.02 : 0);
        return pace > 0 ? Math.Round(secondsLeft / pace) : null;
    }

    /// <summary>A phrase for what's between this car and the <paramref name="aheadPlace"/>-running car ahead of them — and for how they're doing about it.</summary>
    private string GapTo(CarState ahead, CarState c, string aheadPlace)
    {
        var who = _state.DriverName(ahead.CarIdx);
        // A whole lap or more of distance between them is laps down, whatever
        // the clock says.
        var lapsDown = (int)Math.Floor(ahead.TotalDistance - c.TotalDistance);
        if (lapsDown >= 1)
        {
            return $"; now {(lapsDown == 1 ? "a lap" : $"{lapsDown} laps")} down on {who} in {aheadPlace}";
        }
        var gap = _state.Interval(ahead, c);
        if (!double.IsFinite(gap) || gap <= 0)
        {
            return "";
        }
        var trend = _state.Gaps.TryGetValue(c.CarIdx, out var g) && g.AheadIdx == ahead.CarIdx && g.Laps >= 2
            ? g.PerLap <= -0.2 ? " and still losing time to them"
            : g.PerLap >= PaceEdgeSeconds ? " but catching them"
            : ""
            : "";
        // "right with" only inside two seconds; further back is in range, not
        // alongside them.
        return gap < 2 ? $"; right with {who} in {aheadPlace}, so still in a fight" : $"; {gap:0} seconds behind {who} in {aheadPlace}{trend}";
    }

    private List<(double At, int Lap, string What)> Setbacks(int carIdx)
    {
        // Mishaps at nearly the same moment are one story: keep the worst
        // reading of each such cluster (stopping over a spin over contact).
        var clusters = new List<(double At, int Lap, int Severity, string What)>();
        foreach (var (idx, lap, e) in _setbacks)
        {
            if (idx != carIdx || !Costly(e))
            {
                continue;
            }
            var (severity, what) = Kind(e);
            // Each mishap joins the first cluster whose start time is within SameMomentSeconds.
            // Clusters are compared by their first time, so a cluster can never stretch past 20s
            // from its start.
            var i = clusters.FindIndex(m => Math.Abs(m.At - e.SessionTime) <= SameMomentSeconds);
            if (i < 0)
            {
                clusters.Add((e.SessionTime, lap, severity, what));
            }
            else if (severity > clusters[i].Severity)
            {
                // The more serious kind replaces the wording, but the cluster keeps the lap and
                // time of its first mishap.
                clusters[i] = clusters[i] with { Severity = severity, What = what };
            }
        }
        return clusters.OrderBy(m => m.At).Select(m => (m.At, m.Lap, m.What)).ToList();
    }

    // Standing still, spinning, heavy contact, and a mishap that cost someone
    // a place or a couple of seconds — the rest is just the grid being messy.
    private static bool Costly(RaceEvent e) => e.Type is RaceEventType.Stopped or RaceEventType.Crash || e.HeavyContact
        || e.PlacesLost > 0 || e.TimeLost is >= 2.0;

    /// <summary>
    /// Severity ranks how bad a mishap is, and a higher number wins inside a cluster. Stopping on
    /// track ranks above a spin, which ranks above contact.
    /// </summary>
    private static (int Severity, string What) Kind(RaceEvent e) => e.Type switch
    {
        RaceEventType.Stopped => (4, "stopping on track"),
        RaceEventType.Crash => (3, "a spin"),
        _ when e.HeavyContact => (2, "contact"),
        RaceEventType.Incident => (1, "a big moment"),
        _ => (0, "a costly off"),
    };

    /// <summary>The trouble a driver has had, in words: one or two mishaps by name, more summed up.</summary>
    private static string Words(List<(double At, int Lap, string What)> s) => s.Count switch
    {
        0 => "",
        1 => Describe(s[0]),
        2 => $"{Describe(s[0])} and {Describe(s[1])}",
        _ => $"{s.Count} bits of trouble, among them {Describe(s[0])} and {Describe(s[s.Count - 1])}",
    };

    internal static string Describe((double At, int Lap, string What) x) =>
        x.Lap <= 0 ? x.What : $"{x.What} on lap {x.Lap}";

    private string Names(List<int> cars) =>
        cars.Count == 1
            ? _state.DriverName(cars[0])
            : string.Join(", ", cars.Take(cars.Count - 1).Select(_state.DriverName)) + " and " + _state.DriverName(cars[cars.Count - 1]);

    // ---------------------------------------------------------------------
    // Small helpers
    // ---------------------------------------------------------------------

    private static string Places(int n) => n == 1 ? "1 place" : $"{n} places";

    /// <summary>How long a battle has gone on, in words — rounded to whole laps past a lap and a half.</summary>
    private static string LapsWords(double laps) =>
        laps < 1.25 ? "about a lap"
        : laps < 1.75 ? "about a lap and a half"
        : $"about {Math.Round(laps):0} laps";

    private static void Add(Dictionary<int, List<string>> soFar, int carIdx, string what)
    {
        if (!soFar.TryGetValue(carIdx, out var list))
        {
            soFar[carIdx] = list = new List<string>();
        }
        list.Add(what);
    }

    /// <summary>More than one car class among the drivers racing?</summary>
    private bool MultiClass => _state.Drivers.Values
        .Where(d => !d.IsPaceCar && !d.IsSpectator)
        .Select(d => d.CarClass)
        .Distinct()
        .Count() > 1;

    private string Class(int carIdx) =>
        _state.Drivers.GetValueOrDefault(carIdx)?.CarClass ?? "";

    /// <summary>This car's position against the cars with the same car class as it (multi-class), else overall.</summary>
    private static int Pos(CarState c, bool multiClass) =>
        multiClass && c.ClassPosition > 0 ? c.ClassPosition : c.Position;

    /// <summary>The running-order car ahead of <paramref name="i"/> that's to be reckoned with: the next car in the same class when racing multi-class, else the next car.</summary>
    private CarState? AheadInClass(List<CarState> running, int i, bool multiClass)
    {
        var cls = Class(running[i].CarIdx);
        for (var j = i - 1; j >= 0; j--)
        {
            if (!multiClass || Class(running[j].CarIdx) == cls)
            {
                return running[j];
            }
        }
        return null;
    }

    private int Start(int carIdx, bool multiClass)
    {
        var grid = _state.Grid;
        var slot = grid.FirstOrDefault(s => s.CarIdx == carIdx);
        if (slot is not null)
        {
            if (!multiClass)
            {
                return slot.Position;
            }
            var cls = Class(carIdx);
            // In multi-class races the starting place is counted within the car's own class. It is
            // the number of same-class grid slots at or ahead of this car's slot.
            return grid.Count(s => s.Position <= slot.Position && Class(s.CarIdx) == cls);
        }
        // Cars not on the grid use the first position they were seen running in. If that is also
        // missing the result is 0, which Build leaves out.
        return _firstSeen.GetValueOrDefault(carIdx);
    }

    /// <summary>A car running close behind <see cref="Ahead"/>: since where, and when last close.</summary>
    private sealed class Stuck
    {
        public Stuck(int ahead, double fromDistance)
        {
            Ahead = ahead;
            FromDistance = fromDistance;
        }

        public int Ahead { get; }
        public double FromDistance { get; }
        public double LastClose { get; set; }
    }
}
