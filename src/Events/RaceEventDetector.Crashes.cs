/*
 * Turns pairs of telemetry snapshots into crash and incident calls. DetectSpeedsAndCrashes derives
 * each car's speed from its distance change, appends a frame of samples to the shared _frames
 * trail and keeps a short per-car speed history. It calls a crash on a sharp or slow speed loss or
 * on a newly raised meatball flag, and uses a learned per-position speed profile to pass over
 * ordinary braking. DetectIncidents watches each driver's incident counter and, on jumps of 2x or
 * more, searches the trail for the matching moment. The frames recorded here are what LogMeatball,
 * CallMeatballCrash and the incident pinning read back later.
 */
using IRSDKSharper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
/// Watches the telemetry stream and turns it into race events: crashes and incidents,
/// scored by <see cref="InterestScorer"/> for the commentary layer to deliver.
/// </summary>
public sealed partial class RaceEventDetector : BackgroundService
{
    /// <summary>
    /// Masked against both the current and previous car flags, so a call happens only on the
    /// snapshot where the bit appears.
    /// </summary>
    private const uint MeatballFlag = 0x00100000;

    // Per-car speed from the distance covered between snapshots. A sharp or sustained speed
    // loss on track is called as a crash, and so is a freshly shown meatball flag.
    private void DetectSpeedsAndCrashes(RaceSnapshot prev, RaceSnapshot cur, Dictionary<int, CarState> prevById, RacePhase phase, DateTime now)
    {
        // Gaps of 0.05 s or less, or over 2 s, give unreliable speeds, so the whole pass is
        // skipped, as it is when the track length is unknown.
        var dt = cur.SessionTime - prev.SessionTime;
        var len = _state.TrackLengthMeters;
        if (dt <= 0.05 || dt > 2 || len <= 0) return;
        var t = cur.SessionTime;
        // Before, during and after the race, parade laps already count as live; in any other phase
        // only the Racing state does.
        var live = phase is RacePhase.PreRace or RacePhase.Racing or RacePhase.PostRace
            ? cur.SessionState >= IRacingSdkEnum.SessionState.ParadeLaps
            : cur.SessionState == IRacingSdkEnum.SessionState.Racing;
        var samples = new Dictionary<int, Sample>();
        // Keeps only frames from the last TrailSeconds. It also drops any frame at or after t, so
        // a repeated or rewound session time leaves no stale frames ahead of the new one. The
        // samples dictionary is filled by the loop after the frame is added.
        _frames.RemoveAll(f => f.T < t - TrailSeconds || f.T >= t);
        _frames.Add(new Frame(t, samples));

        foreach (var c in cur.Cars)
        {
            // Cars whose surface is below OffTrack in the enum order, now or in the previous
            // snapshot, or cars missing from it, lose their history and published speed.
            if (c.TrackSurface < IRacingSdkEnum.TrkLoc.OffTrack || !prevById.TryGetValue(c.CarIdx, out var was) || was.TrackSurface < IRacingSdkEnum.TrkLoc.OffTrack)
            {
                _speedHistory.Remove(c.CarIdx);
                _state.Speeds.TryRemove(c.CarIdx, out _);
                continue;
            }

            var moved = c.TotalDistance - was.TotalDistance;
            // A change of more than half a lap in one step is not taken as movement. The car is
            // skipped without clearing its history.
            if (Math.Abs(moved) > 0.5) continue;

            // Distance is a lap fraction, so it is scaled by track length. On a 5000 m track,
            // moving 0.01 in 0.5 s gives 50 m / 0.5 s = 100 m/s. Backward movement clamps to 0.
            var speed = (float)Math.Max(0, moved * len / dt);
            _state.Speeds[c.CarIdx] = speed;
            samples[c.CarIdx] = new Sample(speed, c.LapDistPct, c.TrackSurface, c.OnPitRoad);
            // The baseline is read before this sample can be added to the profile.
            var usual = NormalSpeed(c.LapDistPct);
            RecordTrackSpeed(c, speed);

            // History holds (time, speed) pairs trimmed to SlowCrashWindowSeconds, the span the
            // slow check looks back over.
            if (!_speedHistory.TryGetValue(c.CarIdx, out var history)) _speedHistory[c.CarIdx] = history = new();
            history.Enqueue((t, speed));
            while (history.Count > 0 && history.Peek().T < t - SlowCrashWindowSeconds) history.Dequeue();

            // Clearing the set when the flag drops re-arms the call. HashSet.Add returning false
            // stops a second call while the flag stays up. A crash is raised only when live and
            // the car wasn't on pit road a snapshot earlier.
            if ((c.Flags & MeatballFlag) == 0)
                _meatballCalled.Remove(c.CarIdx);
            else if ((was.Flags & MeatballFlag) == 0 && !c.OnPitRoad && _meatballCalled.Add(c.CarIdx))
            {
                LogMeatball(c, speed, t);
                if (live && !was.OnPitRoad) CallMeatballCrash(c, cur, phase, t, now);
            }

            // Pit road, the pit approach and non-live states never produce speed crashes. History
            // is wiped only while the car is currently in the pits, so pit-lane speeds can't later
            // look like a drop.
            if (!live || c.OnPitRoad || was.OnPitRoad || c.TrackSurface == IRacingSdkEnum.TrkLoc.AproachingPits || was.TrackSurface == IRacingSdkEnum.TrkLoc.AproachingPits)
            {
                if (c.OnPitRoad || c.TrackSurface == IRacingSdkEnum.TrkLoc.AproachingPits) history.Clear();
                continue;
            }

            // The sharp check uses only the peak within CrashWindowSeconds. The slow check uses
            // the peak over the whole history. A drop from 60 m/s to 10 m/s is sharp only if 60
            // reaches the minimum peak, the 50 m/s loss reaches the minimum loss and 10 is within
            // the allowed fraction of 60.
            var recentPeak = history.Where(h => h.T >= t - CrashWindowSeconds).Select(h => h.Speed).DefaultIfEmpty(0f).Max();
            var peak = history.Max(h => h.Speed);
            var sharp = recentPeak >= CrashMinPeakSpeed && recentPeak - speed >= CrashMinSpeedLoss && speed <= recentPeak * CrashMaxRemainingFraction;
            var slow = peak >= SlowCrashMinPeakSpeed && peak - speed >= SlowCrashMinSpeedLoss && speed <= peak * SlowCrashMaxRemainingFraction;
            if (!sharp && !slow) continue;

            // A slow drop to a speed cars normally do here is just a braking zone.
            if (!sharp && usual is { } normal && speed >= normal * NormalSpeedFraction)
            {
                _logger.LogInformation("Ignoring speed drop on {Driver}: {Peak:0} -> {Speed:0} m/s at {T:0.0}s, but cars usually do {Usual:0} m/s here (braking zone)",
                    _state.DriverName(c.CarIdx), peak, speed, t, normal);
                history.Clear();
                continue;
            }

            // Without clearing, a drop that is blocked here is checked again on the next snapshot.
            if (!CanIncident(c.CarIdx, now, false) || Involvement(c, cur, t) is not { } inv) continue;

            // Clearing stops the same drop from being called again on later snapshots.
            history.Clear();
            _logger.LogInformation("Speed-drop crash on {Driver} ({Kind}): {Peak:0} -> {Speed:0} m/s at {T:0.0}s",
                _state.DriverName(c.CarIdx), sharp ? "sharp" : "slow", sharp ? recentPeak : peak, speed, t);
            if (inv.Braking.Count + inv.Together.Count > 0)
                _logger.LogInformation("  with {Fresh} (lost speed too) and {Earlier} (from a recent incident nearby)", Names(inv.Braking), Names(inv.Together));
            // Nearby cars are taken from the current snapshot, since a speed crash is called at
            // the moment it is seen.
            EmitMishap(RaceEventType.Crash, 10, CrashDescription(c, inv, CarPhase(phase, c.CarIdx, t), false), c.CarIdx, c.LapDistPct, inv, t, now, 10, false,
                cars => NearbyNow(cur, c.LapDistPct, cars), false);
        }
    }

    /// <summary>
    /// Wraps any fraction into [0,1) before converting to metres. -0.1 becomes 0.9, and 1.25 on a
    /// 4000 m track with 20 m buckets gives 0.25 × 4000 / 20 = bucket 50.
    /// </summary>
    private int SpeedBucket(double pct, double trackLen) => (int)(((pct % 1) + 1) % 1 * trackLen / SpeedProfileBucketMeters);

    // Speed profile by track position - learned on track only (pit road and off-track excluded).
    // Buckets are 20m apart. Lets the detector tell "braking" from "crashed".
    private void RecordTrackSpeed(CarState c, float speed)
    {
        var len = _state.TrackLengthMeters;
        // A new track length invalidates every bucket, so the profile starts again.
        if (len != _trackSpeedsLength) { _trackSpeeds.Clear(); _trackSpeedBucket.Clear(); _trackSpeedsLength = len; }
        // Forgetting the car's last bucket means its first on-track bucket after leaving the pits
        // or going off track is recorded.
        if (c.OnPitRoad || c.TrackSurface != IRacingSdkEnum.TrkLoc.OnTrack || c.LapDistPct < 0) { _trackSpeedBucket.Remove(c.CarIdx); return; }
        var b = SpeedBucket(c.LapDistPct, len);
        // One sample per car per bucket visit, so a car lingering in a bucket can't flood it.
        if (_trackSpeedBucket.TryGetValue(c.CarIdx, out var prev) && prev == b) return;
        _trackSpeedBucket[c.CarIdx] = b;
        if (!_trackSpeeds.TryGetValue(b, out var h)) _trackSpeeds[b] = h = new Queue<float>();
        // Each bucket keeps at most SpeedProfileSamples speeds, dropping the oldest first.
        h.Enqueue(speed);
        while (h.Count > SpeedProfileSamples) h.Dequeue();
    }

    private float? NormalSpeed(double pct)
    {
        var len = _state.TrackLengthMeters;
        // With no profile for the current track length, there is no baseline and the braking-zone
        // check is skipped.
        if (len <= 0 || len != _trackSpeedsLength || pct < 0) return null;
        // The bucket count is rounded up so neighbour indices wrap around the lap. For bucket 0, i
        // = -1 maps to buckets - 1.
        var buckets = (int)Math.Ceiling(len / SpeedProfileBucketMeters);
        var b = SpeedBucket(pct, len);
        float? slowest = null;
        for (var i = -1; i <= 1; i++)
        {
            // Buckets with fewer than SpeedProfileMinSamples samples are ignored. If all three
            // fall short, the result is null.
            if (!_trackSpeeds.TryGetValue(((b + i) % buckets + buckets) % buckets, out var hist) || hist.Count < SpeedProfileMinSamples) continue;
            var l = hist.OrderBy(x => x).ToList();
            // For an even count this takes the upper of the two middle values.
            var median = l[l.Count / 2];
            // The slowest of the three neighbouring medians is used, so a car near the edge of a
            // braking zone is judged against the slower speed.
            slowest = slowest is null || median < slowest.Value ? median : slowest;
        }
        return slowest;
    }

    // After the flag, a car that hasn't finished yet is still racing.
    private RacePhase CarPhase(RacePhase phase, int carIdx, double t) =>
        phase != RacePhase.PostRace || _finishedAt.TryGetValue(carIdx, out var finished) && t >= finished ? phase : RacePhase.Racing;

    /// <summary>
    /// Earlier-incident cars take precedence over fresh ones, then the solo wording applies. The
    /// damaged flag only changes the solo in-race text.
    /// </summary>
    private string CrashDescription(CarState c, (List<int>, List<int>) inv, RacePhase phase, bool damaged)
    {
        var name = _state.DriverName(c.CarIdx);
        if (inv.Item2.Count > 0)
            return phase == RacePhase.PostRace
                ? name + " is caught up with " + Names(inv.Item2) + " after the flag!"
                : $"{name} is caught up in it too, along with {Names(inv.Item2)}{Pos(c.CarIdx, " running P{0}")}!";
        if (inv.Item1.Count > 0)
            return phase switch
            {
                RacePhase.PreRace => Names(inv.Item1.Prepend(c.CarIdx)) + " come together before the start!",
                RacePhase.PostRace => Names(inv.Item1.Prepend(c.CarIdx)) + " come together after the flag!",
                _ => "Trouble for " + Names(inv.Item1.Prepend(c.CarIdx)) + Pos(c.CarIdx, " running P{0}") + "!"
            };
        return phase switch
        {
            RacePhase.PostRace => name + " has a big moment after the flag!",
            RacePhase.PreRace => name + " has a big moment before the start!",
            _ => damaged
                ? name + " has hit something hard and the meatball is out" + Pos(c.CarIdx, " running P{0}") + "!"
                : name + " spins or crashes" + Pos(c.CarIdx, " running P{0}") + "!"
        };
    }

    // Peak speed the car reached in the last few seconds - the meatball detail.
    private void LogMeatball(CarState c, float speed, double t)
    {
        var peakAt = t;
        var peak = 0f;
        // Scans frames from the last 8 s for the car's top speed. If none hold it, peak stays 0 at
        // time t.
        foreach (var f in _frames)
        {
            if (f.T >= t - 8 && f.Cars.TryGetValue(c.CarIdx, out var s) && s.Speed > peak)
            {
                peakAt = f.T;
                peak = s.Speed;
            }
        }
        // Takes the first non-minor mishap with this car that happened 0 to 15 s ago, for the log
        // line only.
        var calledAgo = _mishaps
            .Where(m => m.Cars.Contains(c.CarIdx) && !m.Minor && t - m.T is >= 0 and <= 15)
            .Select(m => (double?)(t - m.T))
            .FirstOrDefault();
        _logger.LogInformation("Meatball up on {Driver} at {T:0.0}s: {Speed:0} m/s now, peaked at {Peak:0} m/s {Ago:0.0}s earlier; crash already called {Called}",
            _state.DriverName(c.CarIdx), t, speed, peak, t - peakAt, calledAgo is { } ago ? $"{ago:0.0}s ago" : "no");
    }

    private void CallMeatballCrash(CarState c, RaceSnapshot cur, RacePhase phase, double t, DateTime now)
    {
        if (!CanIncident(c.CarIdx, now, false)) return;
        // Looks back MeatballLookbackSeconds in the trail for the impact, so the call can use its
        // time and position instead of now.
        var moment = FindMoment(c.CarIdx, t - MeatballLookbackSeconds, t, true);
        (List<int>, List<int>)? involved;
        double pct, at;
        if (moment is { } found)
        {
            involved = InvolvementAt(c.CarIdx, found.Frame);
            pct = _frames[found.Frame].Cars[c.CarIdx].Pct;
            at = found.Time;
        }
        else
        {
            involved = Involvement(c, cur, t);
            pct = c.LapDistPct;
            at = t;
        }
        // A null involvement means the call is dropped.
        if (involved is not { } inv) return;

        _logger.LogInformation("Meatball crash on {Driver}: impact {Seconds:0.0}s back ({How})",
            _state.DriverName(c.CarIdx), t - at, moment is null ? "not found in trail" : "pinned in trail");
        if (inv.Item1.Count + inv.Item2.Count > 0)
            _logger.LogInformation("  with {Fresh} (lost speed too) and {Earlier} (from a recent incident nearby)", Names(inv.Item1), Names(inv.Item2));
        EmitMishap(RaceEventType.Crash, 10, CrashDescription(c, inv, CarPhase(phase, c.CarIdx, at), true), c.CarIdx, pct, inv, at, now, 10, moment.HasValue,
            cars => moment is { } hit ? NearbyAt(hit.Frame, pct, cars) : NearbyNow(cur, pct, cars), false);
    }

    // Incident points of 2x or more, pinned back to the moment in the trail where they happened.
    private void DetectIncidents(RaceSnapshot cur, RacePhase phase, double t, DateTime now)
    {
        foreach (var d in _state.Drivers.Values)
        {
            // Pace cars, spectators and negative counts are ignored.
            if (d.IsPaceCar || d.IsSpectator || d.Incidents < 0) continue;
            if (!_incidents.TryGetValue(d.CarIdx, out var before))
            {
                // The first sighting only seeds the baseline, so an existing tally never fires an
                // event.
                _incidents[d.CarIdx] = d.Incidents;
                continue;
            }
            // The baseline moves on before the filter, so steps below 2 are absorbed. 3 → 5 fires,
            // but 3 → 4 then 4 → 5 never does.
            _incidents[d.CarIdx] = d.Incidents;
            var delta = d.Incidents - before;
            if (delta < 2 || cur.SessionState < IRacingSdkEnum.SessionState.ParadeLaps) continue;

            var car = cur.Cars.FirstOrDefault(c => c.CarIdx == d.CarIdx);
            var heavy = delta >= 4;
            // The search starts at most IncidentLookbackSeconds back, and 2 s after this car's
            // previous pinned moment, so two incidents aren't pinned to the same spot.
            var from = Math.Max(t - IncidentLookbackSeconds, _lastIncidentAt.GetValueOrDefault(d.CarIdx, double.NegativeInfinity) + 2);
            var moment = FindMoment(d.CarIdx, from, t, heavy);
            _lastIncidentAt[d.CarIdx] = moment?.Time ?? t;

            (List<int>, List<int>)? involved;
            int? nearest;
            double? pct;
            if (moment is { } found)
            {
                involved = InvolvementAt(d.CarIdx, found.Frame);
                nearest = NearestAt(d.CarIdx, found.Frame, ContactPartnerMeters)?.Car;
                pct = _frames[found.Frame].Cars[d.CarIdx].Pct;
            }
            else
            {
                // A car absent from the snapshot gets empty involvement lists and no position.
                involved = car is null ? (new List<int>(), new List<int>()) : Involvement(car, cur, t);
                nearest = car is null ? null : NearestCar(car, cur, ContactPartnerMeters)?.CarIdx;
                pct = car?.LapDistPct;
            }

            var at = moment?.Time ?? t;
            // Points older than 50 s are dropped before this one is recorded at its pinned time.
            _points.RemoveAll(p => t - p.T > 50);
            _points.Add((at, d.CarIdx, delta));
            // Cars from any mishap with this driver within 10 s of the moment feed the multi-car
            // check.
            var recent = _mishaps.Where(mi => mi.Cars.Contains(d.CarIdx) && Math.Abs(mi.T - at) <= 10).SelectMany(mi => mi.Cars);

            // With no involvement, the score is refreshed and only a multi-car contact outside
            // post-race is announced.
            if (involved is not { } inv)
            {
                Rescore(d.CarIdx, at);
                var pileup = MultiCarContact(d.CarIdx, at, recent);
                if (pileup is null || CarPhase(phase, d.CarIdx, at) == RacePhase.PostRace) continue;
                Emit(new RaceEvent(RaceEventType.Incident, 9,
                    $"It's a multi-car incident - {Names(pileup)} all pick up 4x for contact{Pos(d.CarIdx, " running P{0}")}!{Spot(pct)}",
                    d.CarIdx, pileup.FirstOrDefault(i => i != d.CarIdx, -1), at, false, 12, null, pileup, false, false, 0, null, 0));
                continue;
            }

            var (fresh, earlier) = inv;
            // A heavy hit with nobody involved credits the nearest car within ContactPartnerMeters
            // as the partner.
            if (heavy && fresh.Count == 0 && earlier.Count == 0 && nearest is { } near) fresh.Add(near);

            if (moment is { } pinned)
                _logger.LogInformation("{Driver}'s {Delta}x pinned to {Seconds:0.0}s before it was reported", d.Name, delta, t - pinned.Time);
            else
                _logger.LogInformation("Couldn't pin down when {Driver}'s {Delta}x happened", d.Name, delta);

            var who = Names(earlier.Concat(fresh));
            var what = heavy
                ? who.Length > 0 ? "heavy contact with " + who : "that's contact"
                : who.Length > 0 ? "lost control, with " + who + " caught up in it" : "lost control";
            var multi = MultiCarContact(d.CarIdx, at, recent.Concat(earlier).Concat(fresh));
            var text = CarPhase(phase, d.CarIdx, at) == RacePhase.PostRace
                ? $"{d.Name} picks up a {delta}x after the flag - {what} ({d.Incidents}x total)"
                : multi is not null
                    ? $"Multi-car incident! {d.Name} picks up a {delta}x for contact, as do {Names(multi.Where(i => i != d.CarIdx))}{Pos(d.CarIdx, " running P{0}")}"
                    : $"{d.Name} picks up a {delta}x incident - {what}{Pos(d.CarIdx, " running P{0}")} ({d.Incidents}x total)";

            // Without a position the event can't be placed on track. It goes out directly, at the
            // report time with no second car.
            if (pct is null)
                Emit(new RaceEvent(RaceEventType.Incident, 10, text, d.CarIdx, -1, t, false, 12, null, null, false, false,
                    _scorer.Incident(RaceEventType.Incident, [d.CarIdx], 0, PointsAround(at, [d.CarIdx]), null, 0), null, 0) { HeavyContact = heavy });
            else
                EmitMishap(RaceEventType.Incident, 10, text, d.CarIdx, pct.Value, (fresh, earlier), at, now, 12, moment.HasValue,
                    cars => moment is { } hit ? NearbyAt(hit.Frame, pct.Value, cars) : NearbyNow(cur, pct.Value, cars), false);
        }
    }
}
