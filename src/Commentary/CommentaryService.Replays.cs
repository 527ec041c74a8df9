using System.Text;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Events;
using evneRix.Telemetry;
using Microsoft.Extensions.Options;

namespace evneRix.Commentary;

public sealed partial class CommentaryService : BackgroundService
{
    private async Task CallFinishersAsync(List<RaceEvent> finishers, HashSet<int> onScreen, CancellationToken ct)
    {
        // Taken off the pending list first, so ReplayWait no longer holds their clips as waiting
        // to be called live.
        _pending.RemoveAll(finishers.Contains);
        var drafting = new StringBuilder("Crossing the finish line:\n");
        foreach (var e in finishers)
            drafting.AppendLine($"- P{_state.Finished.GetValueOrDefault(e.CarIdx)}: {_state.DriverName(e.CarIdx)}");
        drafting.AppendLine("Read out every one of these finishing positions in order, naming each driver (e.g. 'Smith takes fourth, Jones home in fifth'). Only these drivers: the winner and earlier finishers have already been called, so don't mention them again. Don't skip anyone. Only add a few words of colour for a podium finish; otherwise about eight words per driver. You may name these drivers even if they aren't on screen.");
        var cars = finishers.Select(e => e.CarIdx).ToList();
        var podium = finishers.Any(e =>
        {
            var pos = _state.Finished.GetValueOrDefault(e.CarIdx);
            // Any finisher in P1 to P3 marks the call as a podium, which is passed on as keepLine.
            return pos is > 0 and <= 3;
        });

        // Only claim the finishers the model actually aired.
        var aired = new List<string>();
        var completed = await SpeakAsync(drafting.ToString(), priority: false, cars, onScreen,
            force: true, keepLine: podium, ct,
            onAired: line => aired.Add(line.Text), expected: cars.ToHashSet());

        // Read out anyone the model skipped, plainly.
        var missing = finishers.Where(e => !aired.Any(text => Mentions(text, e.CarIdx))).ToList();
        if (missing.Count > 0)
        {
            // Logged only when the spoken call ran to the end; an interrupted call still falls
            // back to the plain read-out, just without the log line.
            if (completed)
                _logger.LogInformation("Finishers left out of the call, reading them out plainly: {Drivers}",
                    string.Join(", ", missing.Select(e => _state.DriverName(e.CarIdx))));
            var plain = string.Join(", ", missing.Select((e, i) =>
            {
                var pos = _state.Finished.GetValueOrDefault(e.CarIdx);
                // Positions from 1 to 59 are spoken as words; zero, negatives and anything larger
                // fall back to the P-number form.
                var p = pos > 0 && pos < 60 ? Ordinal(pos) : $"P{pos}";
                // Only the first driver gets "takes", e.g. "Smith takes fourth, Jones fifth."
                return i == 0 ? $"{_state.DriverName(e.CarIdx)} takes {p}" : $"{_state.DriverName(e.CarIdx)} {p}";
            })) + ".";
            await AirAsync(plain, LeadVoice, missing.Select(e => e.CarIdx).ToList(), excited: false,
                interrupt: false);
        }
        // Called either way: the results pass doesn't name them again.
        foreach (var idx in cars) _resultsCalled.Add(idx);
    }

    private async Task SignOffAsync(CancellationToken ct)
    {
        // Set before anything is spoken, so the flag holds even when the sign-off below returns
        // early.
        _signedOff = true;
        _pending.Clear();
        // One line for EACH commentator, in booth order: thank the viewers and
        // say goodbye, with the site plug on the last voice's line.
        var drafting = !IsDuo
            ? $"That's the end of the broadcast. SIGN OFF: thank the viewers, mention {Site} (write it exactly as \"{Site}\") and say goodbye. One or two sentences (max 30 words). No more race analysis."
            : "That's the end of the broadcast. SIGN OFF: write one line for EACH commentator, in this order: "
              + string.Join(", then ", Booth.Select(c => c.Name))
              + ". Put each on its own line, starting with the speaker's name and a colon. Each thanks the viewers and says goodbye in their own style (one sentence each, max 20 words); they may say goodbye to each other too. "
              + $"{Booth[^1].Name}'s line also mentions {Site} (write it exactly as \"{Site}\"). No more race analysis.";

        // Speaker names are compared case-insensitively, and a line with no speaker counts as the
        // lead voice's.
        var spoke = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!await SpeakAsync(drafting, priority: false, cars: [], onScreen: [],
            force: true, keepLine: false, ct, onAired: line => spoke.Add(line.Speaker ?? LeadVoice.Name)))
            return;   // couldn't say goodbye this time: silence, but no broken retries

        // Anyone the model skipped still signs off, on their own.
        foreach (var voice in Booth.Where(c => !spoke.Contains(c.Name)))
        {
            // Only the last voice in the booth gets the site mention, matching the shared sign-off
            // prompt.
            await SpeakAsync($"That's the end of the broadcast. Write {voice.Name}'s sign-off line ONLY, starting \"{voice.Name}:\": thank the viewers{(ReferenceEquals(voice, Booth[^1]) ? $", mention {Site} (write it exactly as \"{Site}\")" : "")} and say goodbye. One sentence (max 20 words).",
                priority: false, cars: [], onScreen: [], force: true, keepLine: false, ct);
        }

        _logger.LogInformation("Booth signed off: no more commentary this session");
    }
    /// <summary>
    /// Awaits the first task before the second, so any fault from the first surfaces here and the
    /// second's result is only read after it.
    /// </summary>
    private static async Task<bool> AfterAsync(Task first, Task<bool> then)
    {
        await first;
        return await then;
    }

    /// <summary>
    /// Units cover 0 to 19 and round tens use their own word; for example 42 becomes the tens word
    /// for 4, a hyphen, then the unit ordinal for 2.
    /// </summary>
    private static string Ordinal(int n) => n switch
    {
        < 20 => OrdinalUnits[n],
        _ when n % 10 == 0 => OrdinalTens[n / 10],
        _ => TensWords[n / 10] + "-" + OrdinalUnits[n % 10],
    };

    private bool InOpeningMinute
    {
        get
        {
            if (_state.Phase != RacePhase.Racing || _state.Latest is not { } latest)
            {
                // Reset whenever racing stops, so the next green flag starts a fresh minute.
                _racingSince = double.NaN;
                return false;
            }

            // Session time starts counting during the pace lap, so anchor to the
            // moment racing began in this session.
            if (_racingSession != latest.SessionNum || double.IsNaN(_racingSince) ||
                latest.SessionTime < _racingSince)
            {
                _racingSession = latest.SessionNum;
                _racingSince = latest.SessionTime;
            }

            return latest.SessionTime - _racingSince < OpeningSeconds;
        }
    }

    private void RecordOnScreen()
    {
        if (_state.Latest is not { } latest || _state.InPast(latest) || _state.ReplaySeeking) return;
        var now = latest.SessionTime;
        // Session time going backwards means a reset or a different session, so older snapshots no
        // longer apply.
        if (_watched.Count > 0 && now < _watched[^1].Time) _watched.Clear();
        // At most one snapshot every quarter second.
        if (_watched.Count > 0 && now - _watched[^1].Time < 0.25) return;
        _watched.Add((now, _state.OnScreenCars(OnScreenRange)));
        _watched.RemoveAll(w => now - w.Time > WatchedKeepSeconds);
    }

    private bool WatchedLive(double at, HashSet<int> cars) =>
        _watched.Any(w => w.Time <= at && at - w.Time <= WatchedLeadSeconds && w.Cars.Overlaps(cars));

    internal void QueueReplay(RaceEvent e)
    {
        if (!e.Replayable || e.CarIdx < 0) return;
        if (!_league.Value.ReplayPasses && e.Type is RaceEventType.Overtake or RaceEventType.LeaderChange) return;

        var cars = e.Cars.ToHashSet();
        var at = Impact(e);

        // Already seen live: no clip needed.
        if (WatchedLive(at, cars)) return;

        // A clip of the same moment and cars was shown recently: don't show it again.
        _shownReplays.RemoveAll(s => (DateTime.UtcNow - s.At).TotalSeconds > PassRepeatSeconds);
        // A recent clip window widened by eight seconds on each side blocks new clips of
        // overlapping cars.
        if (_shownReplays.Any(s => (DateTime.UtcNow - s.At).TotalSeconds <= HeavyContactExpirySeconds
                && at >= s.FirstTime - SameMomentSeconds && at <= s.LastTime + SameMomentSeconds && s.Cars.Overlaps(cars)))
            return;
        // Same cars passing again after a clip of them already ran or is queued.
        if (e.Type is RaceEventType.Overtake or RaceEventType.LeaderChange)
        {
            // A pass is dropped once its cars are a subset of any shown or queued pass clip's
            // cars, whatever the timing.
            if (_shownReplays.Any(s => cars.IsSubsetOf(s.Cars))
                || _replays.Any(r => r.IsPass && cars.IsSubsetOf(r.Cars)))
                return;
        }

        // An event close to a clip that is still queued becomes part of it
        // rather than a separate replay.
        var existing = _replays
            .Where(r => at >= r.SessionTime - SameMomentSeconds && at <= r.End + SameMomentSeconds && r.Cars.Overlaps(cars))
            .ToList();
        if (existing.Count > 0)
        {
            // Every matching clip after the first is folded into the first, so one clip is left
            // for the whole cluster.
            for (var i = 1; i < existing.Count; i++)
            {
                _replays.Remove(existing[i]);
                foreach (var moved in existing[i].Events) Merge(existing[0], moved);
            }
            Merge(existing[0], e);
            return;
        }

        _replays.Add(new ReplayItem(e) { Lap = _state.Latest?.Cars.FirstOrDefault(c => c.CarIdx == e.CarIdx)?.Lap ?? 0 });
        // The cap is three clips; the one evicted is ranked lowest first by heavy contact, then
        // interest, then age.
        while (_replays.Count > MaxQueuedReplays)
            _replays.Remove(_replays.OrderBy(r => r.HeavyContact).ThenBy(r => r.Interest).ThenBy(r => r.CreatedAt).First());
    }
    private static void Merge(ReplayItem item, RaceEvent e)
    {
        item.Events.Add(e);
        item.Cars.UnionWith(e.Cars);
        // The clip window only ever grows, from the earliest to the latest impact of its events.
        item.SessionTime = Math.Min(item.SessionTime, Impact(e));
        item.End = Math.Max(item.End, Impact(e));
        // a pass clip that takes in anything else leads with that
        if (e.Priority > item.First.Priority ||
            (item.IsPass && e.Type is not (RaceEventType.Overtake or RaceEventType.LeaderChange)))
            item.First = e;
    }

    private bool WorthReplaying(ReplayItem r) =>
        r.MustShow || _scorer.WorthInterrupting(r.Interest, _state.OnCameraCarIdx, _director.Value.ReplayInterruptMargin, r.Events);

    internal List<ReplayItem>? ReplaysDue()
    {
        var o = _league.Value;
        // Expired clips are dropped before the hold check, so a cleared queue never holds stale
        // items.
        _replays.RemoveAll(r => (DateTime.UtcNow - r.AgeFrom).TotalSeconds > r.ExpirySeconds);
        if (_replays.Count == 0) return null;
        // A hold may also discard what is waiting.
        var (hold, clear) = ReplayHold();
        // Clearing still happens when the hold returns no reason, as long as the clear flag is
        // set.
        if (clear) _replays.Clear();
        if (hold is not null) return null;

        // Only clips ready to go, best first; one batch per turn, up to the cap.
        var due = _replays
            .Where(r => ReplayWait(r) is null)
            .OrderByDescending(r => r.Interest)
            .ThenBy(r => r.CreatedAt)
            .Take(Math.Max(1, o.MaxReplaysInARow))
            .OrderBy(r => r.SessionTime)   // air in race order
            .ToList();
        return due.Count > 0 ? due : null;
    }

    // What holds back the replays: (reason, clear the queue). Replays off, a
    // pinned camera or a finished race discard what is waiting; the rest only delay it.
    private (string? Reason, bool Clear) ReplayHold()
    {
        var o = _league.Value;
        if (!o.InstantReplays) return ("instant replays are off", true);
        if (_status.PinnedCarIdx >= 0) return ("camera pinned by operator", true);
        // Results being in also ends replays, even when the phase is not yet PostRace.
        if (_state.Phase == RacePhase.PostRace || _state.ResultsIn) return ("race is over", true);
        var cooldown = o.ReplayCooldownSeconds - (DateTime.UtcNow - _lastReplay).TotalSeconds;
        if (cooldown > 0) return ($"cooldown {cooldown:0}s", false);
        if (InOpeningMinute) return ("held until the first minute is done", false);
        if (_replay.Busy) return ("replay in progress", false);
        if (_speech.IsBusy || _status.Drafting.Count > 0) return ("waiting for commentary to finish", false);
        return (null, false);
    }

    private string? ReplayWait(ReplayItem r)
    {
        // New clips wait four seconds so nearby events can still merge into them.
        if ((DateTime.UtcNow - r.CreatedAt).TotalSeconds < 4) return "just happened";
        if (r.Events.Any(_pending.Contains)) return "waiting to be called live";
        return WorthReplaying(r) ? null : "not worth cutting away";
    }

    internal void PublishReplayQueue()
    {
        var now = DateTime.UtcNow;
        var onCam = _state.OnCameraCarIdx;
        _status.ReplayQueue = _replays
            .Where(r => (now - r.AgeFrom).TotalSeconds <= r.ExpirySeconds)
            .OrderByDescending(r => r.Interest)
            .Select(r => new ReplayQueueInfo(r.First.CarIdx, r.Cars.ToList(), r.First.Type.ToString(), r.First.Description,
                Math.Round(r.Interest, 1),
                Math.Round(_scorer.InterruptThreshold(onCam, _director.Value.ReplayInterruptMargin, r.Events), 1),
                (now - r.CreatedAt).TotalSeconds,
                r.ExpirySeconds - (now - r.AgeFrom).TotalSeconds,
                ReplayWait(r)))
            .ToList();
        // Seeking and pause are reported only here, for display; ReplayHold itself does not check
        // them.
        _status.ReplayHold = _replays.Count == 0 ? null
            : _state.ReplaySeeking ? "replay seeking"
            : _state.Paused ? "iRacing paused"
            : ReplayHold().Reason;
    }

    // Post-race highlight reel, once commentary and replays are idle.
    private List<ReplayItem>? HighlightReelDue()
    {
        var reel = _highlightReel;
        if (reel is null) return null;
        // Replays turning off, a pinned camera or results not being in drops the reel for good
        // rather than delaying it.
        if (!_state.ResultsIn || !_league.Value.InstantReplays || _status.PinnedCarIdx >= 0)
        { _highlightReel = null; return null; }
        if (_speech.IsBusy || _status.Drafting.Count > 0 || _replay.Busy) return null;

        // The reel is taken only once, and any queued instant replays are discarded in favour of
        // it.
        _highlightReel = null;
        _replays.Clear();
        return reel.Where(h => h.CarIdx >= 0).OrderBy(h => h.Moment.SessionTime)
            .Select(h => new ReplayItem(h.Moment) { Lap = h.Lap, Situation = h.Situation })
            .ToList();
    }

    // Plays clips one after another: the line is drafted while the sim searches and airs once the clip
    // is on screen; slowed through the moment, run on for its lead time, held for the line, then back
    // to live. Only the post-race reel plays once the results are in.
    internal async Task PlayReplaysAsync(List<ReplayItem> clips, CancellationToken ct)
    {
        var reel = _state.ResultsIn;
        foreach (var r in clips)
        {
            if (_status.PinnedCarIdx >= 0 || !_league.Value.InstantReplays) return;
            _replays.Remove(r);
            var draft = new ReplayDraft { Cts = CancellationTokenSource.CreateLinkedTokenSource(ct) };
            var what = string.Join(" Also: ", r.Events.OrderBy(e => e != r.First).Select(e => e.Description + Cost(e)));
            draft.Speak = SpeakAsync((reel ? $"Race highlights, lap {r.Lap}: {what} {r.Situation}" : $"Instant replay: {what}") +
                "\nThe replay is on screen now: talk the viewers through it in the past tense, what happened and how. One sentence.",
                false, [.. r.Cars], r.Cars, force: true, keepLine: false, draft.Cts.Token, line => draft.Said = line,
                allowOffScreen: true, holdUntil: draft.Shown.Task);
            var shown = await _replay.StartIncidentReplayAsync(r.First.CarIdx, r.SessionTime, reel ? HighlightExtraLeadSeconds : 0,
                string.Join(" · ", r.Cars.Select(CarLabel)), reel ? "Race highlights"
                    : System.Text.RegularExpressions.Regex.Replace(r.First.Type.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
                r.Lap > 0 ? $"Lap {r.Lap}" : null);
            draft.Shown.TrySetResult(shown);
            if (!shown) { await DropAsync(draft); continue; }
            try
            {
                await UntilViewAsync(r.SessionTime - 1, ct);
                _replay.SetSlowMotion(true);
                await UntilViewAsync(r.End + 1, ct);
                _replay.SetSlowMotion(false);
                await UntilViewAsync(r.End + Lead(r.First), ct);
                await Task.WhenAny(draft.Speak, Task.Delay(TimeSpan.FromSeconds(15), ct));
                if (draft.Said is { } said) await Task.WhenAny(said.Done, Task.Delay(TimeSpan.FromSeconds(20), ct));
            }
            finally
            {
                await DropAsync(draft);
                await _replay.EndIncidentReplayAsync();
                _lastReplay = DateTime.UtcNow;
                _shownReplays.Add((r.SessionTime, r.End, r.Cars, _lastReplay));
            }
        }
    }

    // Stops a clip's line if it hasn't aired, and lets it finish before the next turn.
    private static async Task DropAsync(ReplayDraft draft)
    {
        draft.Cts.Cancel();
        try { await draft.Speak; } catch (OperationCanceledException) { }
        draft.Cts.Dispose();
    }

    // Waits (30 s at most) for the replay on screen to reach a session time.
    private async Task UntilViewAsync(double time, CancellationToken ct)
    {
        for (var stop = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < stop && _state.IsConnected
             && _state.Latest is { } s && s.ViewTime < time;)
            await Task.Delay(100, ct);
    }

    // Lead time for an event, by type: longest for incidents that weren't pinpointed.
    private static double Lead(RaceEvent e) => e.Type switch
    {
        RaceEventType.Stopped or RaceEventType.Incident when !e.Pinpointed => 12,
        RaceEventType.Overtake or RaceEventType.LeaderChange => 9,
        _ => 8,
    };

    // The session time of the moment to replay: incidents that weren't
    // pinpointed are taken three seconds earlier.
    private static double Impact(RaceEvent e) =>
        e.Type is RaceEventType.Stopped or RaceEventType.Incident && !e.Pinpointed
            ? e.SessionTime - 3
            : e.SessionTime;

    /// <summary>
    /// Unknown cars get an empty label; known ones become the car number plus the last word of the
    /// name, e.g. "#7 Jones".
    /// </summary>
    private string CarLabel(int idx) =>
        !_state.Drivers.TryGetValue(idx, out var d) ? ""
        : $"#{d.CarNumber} {d.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()}";
}
