/*
 * Compares two snapshots of the race and turns what changed between them into commentary events
 * passed to Emit. It first updates shared state: last known positions, race start time, stint
 * laps, flags, pace car, gap and storyline trackers, and cost scores. Then it runs the speed,
 * crash, incident, pre-race, weather and qualifying detectors and the off-track check. It stops
 * there unless the session is racing and not in post-race; the rest covers leader changes,
 * overtakes, pit entries and exits, stopped cars, podium changes, closing gaps and battles. Fields
 * such as _stops, _closeSince, _battleCooldown, _tookPlaceAt and the leader candidate carry state
 * from one call to the next, and each check compares prev with cur.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IRSDKSharper;
using Microsoft.Extensions.Hosting;
using evneRix.Telemetry;

namespace evneRix.Events;

public sealed partial class RaceEventDetector : BackgroundService
{
    internal void Detect(RaceSnapshot prev, RaceSnapshot cur)
    {
        // Wall-clock time drives the cooldowns (CanIncident, _battleCooldown); session time t
        // drives the holds and event timestamps.
        var now = DateTime.UtcNow;
        var t = cur.SessionTime;
        var phase = _state.PhaseOf(cur);

        // Cars missing from prev are skipped by every per-car check below; ToDictionary throws if
        // prev holds two cars with the same CarIdx.
        var prevById = prev.Cars.ToDictionary(c => c.CarIdx);
        // Only positive positions are stored, so a car reported at 0 keeps its last classified
        // position.
        foreach (var c in cur.Cars)
            if (c.Position > 0) _lastKnownPos[c.CarIdx] = c.Position;

        // Fires only on the step where the state becomes Racing, so the start is announced once
        // per transition.
        if (prev.SessionState != SessionState.Racing && cur.SessionState == SessionState.Racing)
        {
            // Both timestamps restart at the green flag so later race updates count from it.
            _raceStartedAt = t;
            _lastUpdateAt = t;
            if (_state.IsRaceSession)
            {
                // Leader at the flag: the first running car, or else the car furthest
                // along among those out on track.
                var first = cur.Running.FirstOrDefault()
                    ?? cur.Cars.Where(c => !c.OnPitRoad && c.TrackSurface >= 0)
                           .OrderByDescending(c => c.TotalDistance)
                          .FirstOrDefault();
                // With no leader found, the event uses car -1 and the generic wording.
                Emit(new RaceEvent(RaceEventType.RaceStart, 10,
                    first == null
                        ? "Green flag! They cross the start line and the race is underway!"
                        : $"Green flag! {_state.DriverName(first.CarIdx)} leads the field across the start line and the race is underway!",
                    first?.CarIdx ?? -1, -1, t, true, 15));
            }
            else
            {
                // Practice / qualifying - no leader framing, just that it's on.
                Emit(new RaceEvent(RaceEventType.RaceStart, 6,
                    "The session is underway.", -1, -1, t));
            }
        }

        // Flag and pace-car checks run in every phase, before any early return.
        DetectFlags(prev.SessionFlags, cur.SessionFlags, t);
        DetectPaceCar(prev, cur, t);
        // Gaps and storylines only accumulate while a race session is actually racing; in
        // practice, qualifying or under other phases they get false.
        _gaps.Update(cur, _state.IsRaceSession && phase == RacePhase.Racing &&
                          cur.SessionState == SessionState.Racing);
        _storylines.Update(cur, _state.IsRaceSession && phase == RacePhase.Racing &&
                                cur.SessionState == SessionState.Racing);
        // Unlike the two calls above, this gate does not check SessionState.
        RescoreCost(cur, t, _state.IsRaceSession && phase == RacePhase.Racing);

        // These two detectors run on every step, whatever the session state, before the
        // racing-only checks further down.
        DetectSpeedsAndCrashes(prev, cur, prevById, phase, now);
        DetectIncidents(cur, phase, t, now);

        DetectPreRace(cur, t);

        // The flag is true only in qualifying while the qualifying session is not flagged out; a
        // null QualiSession also counts as not flagged out.
        foreach (var e in _weather.Update(cur,
                     IsQualifying && _state.QualiSession is not { FlagOut: true }))
            Emit(e);

        if (IsQualifying)
        {
            foreach (var e in _quali.Update(cur, prevById))
                Emit(e);
            DetectQualifying(prev, cur, prevById, t);
        }

        // Drops mishaps older than 40 s and any stamped more than 1 s ahead of t, which clears
        // them if session time jumps back. At t=100, one at 55 (45 s old) or at 102 goes.
        _mishaps.RemoveAll(m => t - m.T > 40 || m.T > t + 1);

        // Off-track calls are limited to these phases; stint laps below are still tracked in every
        // phase.
        var raceEvents = phase == RacePhase.Racing ||
                         phase == RacePhase.PostRace ||
                         (phase == RacePhase.Other && cur.SessionState == SessionState.Racing);

        // Off-track: a car that was on track last step and is off it now.
        foreach (var c in cur.Cars)
        {
            if (!prevById.TryGetValue(c.CarIdx, out var was)) continue;

            // Stint laps count from the lap the car last left the pits, clamped to 0.
            if (was.OnPitRoad && !c.OnPitRoad) _stintStart[c.CarIdx] = c.LapCompleted;
            // A car that has never left the pits uses a start of 0, so its stint equals
            // LapCompleted; one that left on lap 12 and has completed 15 shows 3.
            _state.StintLaps[c.CarIdx] = Math.Max(0, c.LapCompleted - _stintStart.GetValueOrDefault(c.CarIdx));

            if (!raceEvents) continue;
            // Only the edge from on track to off track counts, so a car staying off produces one
            // call.
            if (was.TrackSurface != TrackSurface.OnTrack) continue;
            if (c.TrackSurface != TrackSurface.OffTrack) continue;
            // In qualifying, only an off on a pushing lap counts.
            if (IsQualifying && !_quali.WasPushing(c.CarIdx, t)) continue;
            if (!CanIncident(c.CarIdx, now, true)) continue;

            // A null result suppresses the call; otherwise near and hit name the other cars tied
            // to this off.
            if (Involvement(c, cur, t) is not { } inv) continue;
            var (near, hit) = inv;
            var name = _state.DriverName(c.CarIdx);

            var carPhase = CarPhase(phase, c.CarIdx, t);
            // A rival alongside is only searched for when no other car is already involved,
            // outside qualifying, and before this car's own post-race; a rival found joins near so
            // EmitMishap treats it as involved.
            var alongside = carPhase == RacePhase.PostRace || IsQualifying || hit.Count > 0 || near.Count > 0
                ? null : Alongside(c.CarIdx, t);
            if (alongside is { } other) near.Add(other);
            // The first matching case picks the wording: a touch with a rival, then same-spot
            // offs, then a group off, then post-flag, final lap, qualifying, and plain.
            var text = alongside is { } rival
                ? $"{name} goes off track" +
                  $"{Pos(c.CarIdx, " running P{0}")} in a tight scrap with" +
                  $" {_state.DriverName(rival)} - it looks as though the two touched!"
                : hit.Count > 0
                    ? $"{name} goes off as well, at the same spot as {Names(hit)}!"
                    : near.Count > 0
                        ? $"{Names(near.Prepend(c.CarIdx))} go off track together" +
                          $"{Pos(c.CarIdx, " running P{0}")}!"
                        : carPhase == RacePhase.PostRace
                            ? $"{name} goes off track after the flag!"
                            : phase == RacePhase.PostRace
                                ? $"{name} goes off track" +
                                  $"{Pos(c.CarIdx, " running P{0}")} on the final lap!"
                                : IsQualifying
                                    ? $"{name} goes off track on a flying lap - in qualifying that will" +
                                      " cost them the lap!"
                                    : $"{name} goes off track" +
                                      $"{Pos(c.CarIdx, " running P{0}")}!";
            // Qualifying offs rank 6, solo offs 7, offs with a rival alongside 8.
            var priority = IsQualifying ? 6 : !alongside.HasValue ? 7 : 8;
            EmitMishap(RaceEventType.OffTrack, priority, text, c.CarIdx,
                       c.LapDistPct, inv, t, now, null, false,
                       cars => NearbyNow(cur, c.LapDistPct, cars), alongside.HasValue);
        }

        if (phase == RacePhase.PostRace)
        {
            DetectFinishers(prev, cur, prevById, t, now);
        }

        // Everything below needs live racing; post-race steps end after the finishers check.
        if (cur.SessionState != SessionState.Racing || phase == RacePhase.PostRace)
            return;

        var order = cur.Running.ToList();
        // RacePositions only changes during the race phase of a race session.
        if (_state.IsRaceSession && phase == RacePhase.Racing)
            foreach (var c in order) _state.RacePositions[c.CarIdx] = c.Position;
        if (_state.IsRaceSession)
            DetectRaceUpdate(cur, order, t);

        var onTrack = cur.Cars.Where(c => !c.OnPitRoad && c.TrackSurface >= 0).ToList();
        // True when at least two cars are on track and at least half of them exceed 5. With 7 on
        // track, 4 fast gives 8 >= 7 (true) and 3 gives 6 < 7 (false). Stop calls need it, so none
        // come while most of the field is slow.
        var fastOverall = onTrack.Count >= 2 &&
                          onTrack.Count(c => _state.Speeds.GetValueOrDefault(c.CarIdx) > 5) * 2
                          >= onTrack.Count;
        // stopMoveLaps is StopMoveMeters as a fraction of a lap. For a 5000 m track that is 0.002, which also
        // serves as the fallback when the length is unknown.
        var stopMoveLaps = _state.TrackLengthMeters > 0 ? StopMoveMeters / _state.TrackLengthMeters : 0.002;

        // Passes are tracked before the overtake checks below, which ask PassTime when each pass
        // happened.
        if (_state.IsRaceSession) TrackPhysicalPasses(prevById, cur, t);

        // LapsRemaining of 0 or 1 marks the final laps; negative values mean unknown and never
        // match.
        var finalStretch = cur.LapsRemaining is >= 0 and <= 1;

        var prevLeader = prev.Running.FirstOrDefault();
        var leader = order.FirstOrDefault();

        // Leader change - reported only once the new leader has held the top for a few
        // seconds, so a brief flicker doesn't read as "takes the lead" and then
        // "gets it back" a moment later.
        if (_state.IsRaceSession && leader != null)
        {
            // A backwards session time (a replay or session reset) drops any pending candidate and
            // adopts the current leader without announcing a change; the clock restarts from here.
            if (_leader < 0 || t < _leaderCandidateSince)
            {
                // No announcement here, only a silent adopt; the hold clock restarts at t.
                _leader = leader.CarIdx;
                _leaderCandidate = -1;
                _leaderCandidateSince = t;
            }
            else if (leader.CarIdx == _leader)
            {
                // The leader kept the top spot, so any challenger's pending hold is dropped.
                _leaderCandidate = -1;
            }
            else if (_leaderCandidate != leader.CarIdx)
            {
                // A new challenger starts its own hold timer at t.
                _leaderCandidate = leader.CarIdx;
                _leaderCandidateSince = t;
            }
            else if (t - _leaderCandidateSince >= LeaderHoldSeconds)
            {
                // The beaten car may have left the snapshot, in which case the trouble note is
                // omitted.
                var beatenCar = cur.Cars.FirstOrDefault(o => o.CarIdx == _leader);
                var beatenIdx = _leader;
                _leader = leader.CarIdx;
                _leaderCandidate = -1;
                // PassTime may give no time; the event then uses t and is not marked as having a
                // known pass time.
                var passedAt = PassTime(leader.CarIdx, beatenIdx, t);
                // Recording the pass lets the battle check below say the leader only just took the
                // place.
                _tookPlaceAt[(leader.CarIdx, beatenIdx)] = t;
                    Emit(new RaceEvent(RaceEventType.LeaderChange, 9,
                        $"{_state.DriverName(leader.CarIdx)} takes the lead from {_state.DriverName(beatenIdx)}" +
                        $"{(beatenCar != null ? PassedTrouble(beatenCar, t) : "")}" +
                        $"{(passedAt is { } pa ? Spot(PctAt(leader.CarIdx, pa)) : "")}",
                        leader.CarIdx, beatenIdx, passedAt ?? t, false, null, null, null,
                        passedAt.HasValue, false,
                        _scorer.Incident(RaceEventType.LeaderChange, [leader.CarIdx, beatenIdx])));
            }
        }

        // Compares raw leaders of the two snapshots, so it can be true on a step where the held
        // leader change above isn't announced.
        var changeAtPodium = _state.IsRaceSession && prevLeader != null && leader != null &&
                             prevLeader.CarIdx != leader.CarIdx;


        // Report overtakes, driver by driver.
        foreach (var c in cur.Cars)
        {
            if (!prevById.TryGetValue(c.CarIdx, out var p)) continue;
            var name = _state.DriverName(c.CarIdx);

            // Position 1 is excluded because taking the lead is reported by the held leader check
            // above; cars on pit road can't score a pass.
            if (_state.IsRaceSession && p.Position > 0 && c.Position > 1 &&
                c.Position < p.Position && !c.OnPitRoad)
            {
                // The passed car is the one that held c's new position last step and is now
                // behind. If c goes P5 to P4, the former P4 now at P5 matches.
                var passedCar = cur.Cars.FirstOrDefault(o =>
                    o.CarIdx != c.CarIdx && o.Position > c.Position &&
                    prevById.TryGetValue(o.CarIdx, out var po) &&
                    po.Position == c.Position);
                // Losing a place to a car entering the pits is not treated as being passed.
                if (passedCar != null && passedCar.OnPitRoad)
                    passedCar = null;
                if (passedCar != null)
                {
                    var passedAt = PassTime(c.CarIdx, passedCar.CarIdx, t);
                    _tookPlaceAt[(c.CarIdx, passedCar.CarIdx)] = t;
                    // Passes into the top three or in the final laps rank 8, others 6.
                    var bigPass = c.Position <= 3 || finalStretch;
                    var changeAt3 = c.Position <= 3;
                    if (changeAt3) changeAtPodium = true;
                    Emit(new RaceEvent(RaceEventType.Overtake,
                        bigPass ? 8 : 6,
                        $"{name} passes {_state.DriverName(passedCar.CarIdx)}" +
                        $"{PassedTrouble(passedCar, t)}" +
                        $" for P{c.Position}" +
                        $"{(finalStretch ? " on the final laps" : "")}" +
                        $"{(passedAt is { } op ? Spot(PctAt(c.CarIdx, op)) : "")}",
                        c.CarIdx, passedCar.CarIdx, passedAt ?? t,
                        changeAt3,
                        changeAt3 ? 20 : null,
                        null, null,
                        bigPass && passedAt != null, false,
                        _scorer.Incident(RaceEventType.Overtake, [c.CarIdx, passedCar.CarIdx])));
                }
            }

            // Pit-road edges. A car never seen out on track before gets a first-time-out
            // call rather than a rejoin.
            if (!p.OnPitRoad && c.OnPitRoad)
                Emit(new RaceEvent(RaceEventType.PitIn, 4,
                    $"{name} heads into the pits" +
                    $"{Pos(c.CarIdx, " from P{0}")}",
                    c.CarIdx, -1, t));
            else if (p.OnPitRoad && !c.OnPitRoad)
            {
                // A car already seen on track, or with more than one lap of distance, rejoins;
                // otherwise it is heading out for the first time.
                var text = _beenOut.Contains(c.CarIdx) || c.TotalDistance > 1
                    ? $"{name} rejoins from the pits" + Pos(c.CarIdx, " in P{0}")
                    : $"{name} heads out onto the track for the first time this session";
                Emit(new RaceEvent(RaceEventType.PitOut, 4, text, c.CarIdx, -1, t));
            }

            // Marked only while out on track, so cars that stay in the pits keep their
            // first-time-out call.
            if (!c.OnPitRoad && c.TrackSurface >= 0) _beenOut.Add(c.CarIdx);

            // Stopped on track.
            if (IsQualifying || c.OnPitRoad || c.TrackSurface < 0)
            {
                // Clearing the record means a car leaving the pits or appearing again starts a
                // fresh stop timer.
                _stops.Remove(c.CarIdx);
                continue;
            }

            // A car whose distance hasn't changed by more than a small step is stopped;
            // it is reported once it has stayed put for a few seconds after being fast.
            var speed = _state.Speeds.GetValueOrDefault(c.CarIdx);
            // The record holds where the car was, when it got there, when it was last fast, and
            // whether it was reported. Moving more than stopMoveLaps restarts the position and time but
            // keeps LastFast.
            if (!_stops.TryGetValue(c.CarIdx, out var rec))
                rec = (c.TotalDistance, t, double.NegativeInfinity, false);
            // Moving further than the threshold restarts the position and time, so a crawling car
            // never builds up stopped time.
            if (Math.Abs(c.TotalDistance - rec.Dist) > stopMoveLaps)
                rec = (c.TotalDistance, t, rec.LastFast, false);
            if (speed > StopFastSpeed)
                rec.LastFast = t;

            // A stop is reported once: the field is moving, the car is past 0.05 laps of distance,
            // it has sat still for StopMinSeconds, and it was fast no more than
            // StopFastWithinSeconds before stopping.
            if (!rec.Reported && fastOverall && c.TotalDistance > 0.05 &&
                t - rec.At >= StopMinSeconds && rec.At - rec.LastFast <= StopFastWithinSeconds &&
                CanIncident(c.CarIdx, now, false))
            {
                rec.Reported = true;
                // Searches from one second before the car was last fast to one second after it
                // stopped; without a match the event is stamped at t.
                var moment = FindMoment(c.CarIdx, rec.LastFast - 1, rec.At + 1, false);
                var at = moment is { } ix ? ix.Time : t;
                var stopPlace = c.TrackSurface == TrackSurface.OffTrack
                    ? "has stopped off the track"
                    : "has stopped out on the circuit";
                // Nearby cars come from the frame found above when there is one, else from the
                // current snapshot.
                var score = _scorer.Incident(RaceEventType.Stopped, [c.CarIdx],
                    moment is { } stopIx
                        ? NearbyAt(stopIx.Frame, _frames[stopIx.Frame].Cars[c.CarIdx].Pct, [c.CarIdx])
                        : NearbyNow(cur, c.LapDistPct, [c.CarIdx]));
                Emit(new RaceEvent(RaceEventType.Stopped, 9,
                    $"{name} {stopPlace}!{Pos(c.CarIdx, " Running P{0}")}{Spot(c.LapDistPct)}",
                    c.CarIdx, -1, at, false, null, null, null,
                    true, moment.HasValue, score));
            }
            // rec is a value tuple copy, so the updated fields only take effect once written back
            // here.
            _stops[c.CarIdx] = rec;
        }

        if (_state.IsRaceSession) DetectPodiumChange(order, changeAtPodium, t);

        if (!_state.IsRaceSession) return;

        // Only race sessions reach closing and battle checks; practice and qualifying return
        // above.
        DetectClosing(order, t);

        var battleGap = _options.Value.BattleGapSeconds;

        var close = new HashSet<(int, int)>();
        // Only neighbours in running order are checked, on the same lap and both off pit road.
        for (var i = 1; i < order.Count; i++)
        {
            var ahead = order[i - 1];
            var behind = order[i];
            if (ahead.OnPitRoad || behind.OnPitRoad) continue;
            if (ahead.Lap != behind.Lap) continue;

            var interval = _state.Interval(ahead, behind);
            // A non-positive interval is treated as unknown and skipped.
            if (interval <= 0 || interval > battleGap) continue;

            var key = (ahead.CarIdx, behind.CarIdx);
            close.Add(key);

            // TryAdd keeps the first time the pair came close; the pair is called only after
            // BattleHoldSeconds, and never while t is behind that time.
            _closeSince.TryAdd(key, t);
            if (t < _closeSince[key] || t - _closeSince[key] < BattleHoldSeconds) continue;

            if (_battleCooldown.TryGetValue(key, out var cool) && cool > now)
                continue;
            // Each ordered pair is called at most once per 60 s of wall-clock time.
            _battleCooldown[key] = now.AddSeconds(60);

            // The car ahead only just took the place from the chaser.
            var justPassed = _tookPlaceAt.TryGetValue((ahead.CarIdx, behind.CarIdx), out var at) &&
                       t >= at && t - at <= JustPassedSeconds;
            // The note appears only when the place changed within JustPassedSeconds and t has not
            // gone backwards since.
            var justPassedNote = justPassed ? $", having lost the place to them {t - at:0} seconds ago (hanging on, not catching them)" : "";
            // Battles for a top-three place rank 7, others 5.
            Emit(new RaceEvent(RaceEventType.Battle, ahead.Position <= 3 ? 7 : 5,
                $"{_state.DriverName(behind.CarIdx)} is {interval:0.0}s" +
                (_state.Closeness(ahead, behind) is { Length: > 0 } c
                    ? $" ({c})"
                    : "") +
                $" behind {_state.DriverName(ahead.CarIdx)} fighting for P{ahead.Position}" +
                justPassedNote,
                behind.CarIdx, ahead.CarIdx, t));
        }

        // Pairs that were not close on this step lose their start time, so the hold starts over if
        // they close up again.
        foreach (var k in _closeSince.Keys.Where(k => !close.Contains(k)).ToList())
            _closeSince.Remove(k);
    }

}
