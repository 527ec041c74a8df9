/*
 * Builds the text brief the model is prompted with and puts its replies on air. DescribeRace reads
 * the latest snapshot and session state to write a session header, the phase or qualifying status,
 * conditions and flags, one line per car on screen or featured, and story background.
 * SplitSpeakers cuts a two-voice reply into per-speaker pieces. AirAsync records each line in the
 * rolling talk window, the state, the log, the transcript, the status and the speech queue.
 * OverShare and Balance read that window to hand the next line to the lead voice, while
 * SpokenTimes and StripCameraOpener rewrite text for speech.
 */
using System.Text;
using System.Text.RegularExpressions;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Telemetry;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace evneRix.Commentary;

/// <summary>
/// Puts lines on air, describes the race for the model, and splits replies between
/// the voices in the booth.
/// </summary>
public sealed partial class CommentaryService : BackgroundService
{
    /// <summary>True once the commentator has had at least their MaxShare of the words in
    /// the recent talk window.</summary>
    private bool OverShare(CommentatorOptions c)
    {
        // Nothing counts as over share until the window holds TalkMinLines entries. Example:
        // MaxShare 0.6 and 100 words in the window, of which this speaker has 60, gives 0.6 ≥ 0.6,
        // so over.
        if (c.MaxShare is not { } maxShare || _talk.Count < TalkMinLines) return false;
        var total = _talk.Sum(t => t.Words);
        // A window whose entries all have zero words would divide by zero, so it is treated as not
        // over.
        if (total <= 0) return false;
        return (double)_talk.Where(t => t.Speaker == c.Name).Sum(t => t.Words) / total >= maxShare;
    }

    /// <summary>On a two-man booth, the lead voice when every other seat has had more than
    /// their share; otherwise null.</summary>
    private CommentatorOptions? Balance() =>
        IsDuo && Booth.Skip(1).All(OverShare) ? LeadVoice : null;

    /// <summary>
    /// The talk window is updated first, so the next OverShare check already counts this line. The
    /// returned entry is the same object handed to status and speech.
    /// </summary>
    private async Task<CommentaryLine> AirAsync(
        string line, CommentatorOptions speaker, IReadOnlyList<int> subjects, bool excited, bool interrupt)
    {
        // Words are counted by splitting on single spaces and dropping empty pieces, so "Big
        // move!" counts two.
        _talk.Enqueue((speaker.Name, line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length));
        while (_talk.Count > TalkWindowLines) _talk.Dequeue();

        // In a duo the speaker's name prefixes only the logged text; the CommentaryLine keeps the
        // bare line and carries the name separately.
        var logged = IsDuo ? speaker.Name + ": " + line : line;
        _state.AddLine(logged);
        _logger.LogInformation("ON AIR: {Line}", logged);
        // The transcript write is awaited before status and speech, so if it throws, the line is
        // never queued for speech.
        await _transcript.WriteAsync(logged);

        var entry = new CommentaryLine(line, subjects, excited, IsDuo ? speaker.Name : null);
        _status.AddLine(entry);
        _speech.Enqueue(entry, interrupt);
        // The timestamp is taken in UTC when the line is queued, not when speech ends.
        _lastSpoke = DateTime.UtcNow;
        return entry;
    }

    /// <summary>
    /// onScreen and featured together choose which cars get a detail line; only onScreen decides
    /// the "(off screen)" tag on neighbours. anyNamed changes only the instruction wording.
    /// </summary>
    private string DescribeRace(HashSet<int> onScreen, IReadOnlyCollection<int> featured, bool anyNamed)
    {
        var snap = _state.Latest;
        // Without a snapshot the whole brief is this single line.
        if (snap is null) return "No data yet.\n";

        var sb = new StringBuilder();
        var running = snap.Running.ToList();
        var phase = _state.PhaseOf(snap);
        var qualifying = _state.IsQualifying;
        // A default (unset) phase counts as racing, so gaps still appear when the phase is
        // unknown; qualifying never counts as racing.
        var racing = !qualifying && (phase == default(RacePhase) || phase == RacePhase.Racing);
        // Blank track name or config parts are dropped, so the name never gets stray spaces.
        var track = string.Join(" ", new[] { _state.TrackName, _state.TrackConfig }.Where(s => !string.IsNullOrWhiteSpace(s)));

        sb.AppendLine($"Track: {track}. Session: {_state.SessionType}. Cars: {snap.Cars.Count}.");

        if (qualifying && _state.QualiSession is { } quali)
        {
            sb.AppendLine($"Qualifying rules: {quali.Rules}");
            // Minutes and seconds are truncated: a TimeLeft of 125.9 gives 2 minutes 5 seconds.
            sb.AppendLine(quali.FlagOut
                ? "The chequered flag is OUT: only drivers already on a flying lap can still improve; nobody can start a new lap."
                : quali.TimeLeft is { } left
                    ? $"Time left in qualifying: {(int)(left / 60d)} minutes {(int)(left % 60d)} seconds. {quali.CanImprove} drivers still have time to improve."
                    : $"{quali.CanImprove} drivers can still improve.");
            // A pole time of zero or less means no lap has been set yet.
            sb.AppendLine(quali.PoleTime > 0f
                ? "Provisional pole time: " + LapTime.Format(quali.PoleTime, 3) + "." +
                  (quali.NoTimeYet > 0 ? $" {quali.NoTimeYet} drivers still without a time." : "")
                : "Nobody has set a time yet.");
        }
        else
        {
            // Any phase other than pre-race or post-race falls through to the Remaining pair of
            // laps and seconds. Known laps win; otherwise seconds of zero or less mean the clock
            // has run out, positive seconds are mentioned only when TimeLeftWorthMentioning
            // returns a value, and both null gives "unknown".
            sb.AppendLine(phase switch
            {
                RacePhase.PreRace =>
                    "Phase: BEFORE THE START (on the grid, formation/parade laps). No gaps or running order - talk drivers, cars, conditions and anticipation (grid slots only on the grid walk).",
                RacePhase.PostRace => string.Concat(
                    $"Phase: AFTER THE CHEQUERED FLAG. {_state.Finished.Count} of {running.Count} cars have finished. ",
                    _state.ResultsIn
                        ? "The results have already been read out: don't list or restate finishing positions or who won. "
                        : "No running-order commentary; just call the finishers as they come in. ",
                    (_league.Value.PostRaceNotes ?? "").TrimEnd()),
                _ => _state.Remaining(snap) switch
                {
                    ({ } laps, _) => $"Laps remaining: {laps}.",
                    (null, <= 0d) => "Time remaining: none - the clock has run out and they are racing to the chequered flag.",
                    (null, { }) => _state.TimeLeftWorthMentioning(snap) is { } timeLeft
                        ? $"Time remaining: {(int)(timeLeft / 60d)} minutes {(int)(timeLeft % 60d)} seconds."
                        : "Time remaining: plenty - it's not the final quarter yet, so don't mention how many minutes are left.",
                    _ => "Laps remaining: unknown.",
                },
            });
        }

        // The rubber state is appended only when it is non-empty.
        if (snap.Weather is { } weather)
            sb.AppendLine($"Conditions: {weather.Describe()}{(_state.RubberState.Length > 0 ? ", rubber: " + _state.RubberState : "")}.");
        if (_state.WeatherTrend.Length > 0)
            sb.AppendLine($"Conditions trend: {_state.WeatherTrend}.");
        var flags = DescribeFlags(snap.SessionFlags);
        if (flags.Length > 0)
            sb.AppendLine($"Flags: {flags}.");

        var cam = _state.OnCameraCarIdx;
        var shownIds = onScreen.Concat(featured).ToHashSet();
        // The camera car sorts first, then by position, with positions of zero or less pushed to
        // the end.
        var shown = snap.Cars
            .Where(c => shownIds.Contains(c.CarIdx))
            .OrderBy(c => c.CarIdx == cam ? 0 : 1)
            .ThenBy(c => c.Position <= 0 ? int.MaxValue : c.Position)
            .ToList();
        // Positive last and best laps of every shown car form the pool that LapTimeNote rates each
        // time against.
        var times = shown
            .SelectMany(c => new[] { c.LastLapTime, c.BestLapTime })
            .Where(t => t > 0f)
            .ToList();

        sb.AppendLine(anyNamed
            ? "ON SCREEN NOW (talk about these; for this line you may also name any driver in the events or results below):"
            : "ON SCREEN NOW (talk about these; off-screen drivers named in the data may be mentioned too):");

        foreach (var c in shown)
        {
            var driver = _state.Drivers.GetValueOrDefault(c.CarIdx);
            var notes = new List<string>();

            if (racing)
            {
                // Neighbours come from the order of the running list, not from Position. A car
                // that isn't running gets index -1, and with it neither neighbour.
                var index = running.FindIndex(r => r.CarIdx == c.CarIdx);
                var ahead = index > 0 ? running[index - 1] : null;
                var behind = index >= 0 && index < running.Count - 1 ? running[index + 1] : null;

                // A position of zero or less adds no leader note.
                if (c.Position == 1)
                    notes.Add("leading the race");
                else if (c.Position > 1)
                    notes.Add($"{c.GapToLeader:0.0}s behind the leader");

                // The gap is the difference of the two GapToLeader values; e.g. 12.4 − 10.1 reads
                // "2.3s".
                if (ahead is not null)
                    notes.Add($"{c.GapToLeader - ahead.GapToLeader:0.0}s{GapNote(ahead, c)} to {_state.DriverName(ahead.CarIdx)} ahead{(onScreen.Contains(ahead.CarIdx) ? "" : " (off screen)")}");
                if (behind is not null)
                    notes.Add($"{behind.GapToLeader - c.GapToLeader:0.0}s{GapNote(c, behind)} ahead of {_state.DriverName(behind.CarIdx)} behind{(onScreen.Contains(behind.CarIdx) ? "" : " (off screen)")}");

                var gaps = _state.Gaps;
                if (gaps.GetValueOrDefault(c.CarIdx) is { } own)
                    notes.Add(own.Describe(true));
                // Only the first gap entry whose AheadIdx is this car is described, as the car
                // chasing it.
                if (gaps.Values.FirstOrDefault(g => g.AheadIdx == c.CarIdx) is { } chaser)
                    notes.Add(chaser.Describe(false));
                if (_state.RaceSoFar.TryGetValue(c.CarIdx, out var soFar))
                    notes.Add("race so far: " + soFar);
            }

            // The place is given only for the winner, once results are in, or for a car whose
            // result was already called. Otherwise the model is told not to say where the car
            // finished.
            if (phase == RacePhase.PostRace)
                notes.Add(!_state.Finished.TryGetValue(c.CarIdx, out var place)
                    ? "yet to take the flag"
                    : place == 1 || _state.ResultsIn || _resultsCalled.Contains(c.CarIdx)
                        ? $"finished P{place}"
                        : "has taken the flag, result not announced yet (don't say where they finished)");

            if (qualifying && _state.Quali.TryGetValue(c.CarIdx, out var qualiStatus))
                notes.Add(qualiStatus.Describe());

            // Lap times are left out before the start.
            if (phase != RacePhase.PreRace)
            {
                if (c.LastLapTime > 0f) notes.Add("last lap " + LapTimeNote(c.LastLapTime, times));
                if (c.BestLapTime > 0f) notes.Add("best " + LapTimeNote(c.BestLapTime, times));
            }

            notes.Add(NowDoing(c));
            if (driver is not null && driver.Incidents > 0)
                notes.Add($"{driver.Incidents}x incidents");

            // Per-car flags only: blue, black, furled, disqualified, meatball.
            var carFlags = DescribeFlags(c.Flags & 0x1B0020u);
            if (carFlags.Length > 0)
                notes.Add("shown the " + carFlags + " flag");

            // The team name is listed only when it differs from the driver name, and blank pieces
            // are dropped.
            var carInfo = string.Join(", ", new[]
            {
                driver?.CarName,
                driver?.TeamName != driver?.Name ? driver?.TeamName : null,
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // Missing driver data interpolates as empty text, so an unknown car still gets a line
            // rather than failing.
            sb.AppendLine(
                $"- {(c.CarIdx == cam ? "[CAMERA FOCUS] " : "")}{(racing && c.Position > 0 ? $"P{c.Position} " : "")}" +
                $"#{driver?.CarNumber} {driver?.Name} ({driver?.CarClass}{(carInfo.Length > 0 ? "; " + carInfo : "")})" +
                $"{(racing ? $", lap {c.Lap}" : "")}: {string.Join(", ", notes.Where(s => s.Length > 0))}");
        }

        // With nobody shown, only a solo booth is told to avoid names.
        if (shown.Count == 0)
            sb.AppendLine(anyNamed
                ? "- (nobody in particular)"
                : "- (nobody in particular - talk about the race in general, no names)");

        // Story background is added only in a race or post-race, never in qualifying.
        if (!qualifying && (phase == RacePhase.Racing || phase == RacePhase.PostRace))
            AppendStory(sb, shownIds, cam);

        return sb.ToString();
    }

    /// <summary>Background from earlier in the race about the cars on screen: at most six
    /// notes at least a minute old, the camera car's first, then by weight and recency,
    /// listed in race order.</summary>
    private void AppendStory(StringBuilder sb, HashSet<int> shown, int cam)
    {
        var now = DateTime.UtcNow;
        // Ranking by camera car, weight and recency, taking MaxStoryNotes, and then sorting by
        // SessionTime keeps the most relevant notes but lists them in time order.
        var notes = _state.Story
            .Where(n => (now - n.At).TotalSeconds >= StoryMinAgeSeconds && n.Cars.Any(shown.Contains))
            .OrderByDescending(n => n.Cars.Contains(cam))
            .ThenByDescending(n => n.Weight)
            .ThenByDescending(n => n.SessionTime)
            .Take(MaxStoryNotes)
            .OrderBy(n => n.SessionTime)
            .ToList();
        // With no qualifying notes, the heading is left out as well.
        if (notes.Count == 0) return;

        sb.AppendLine("EARLIER IN THIS RACE (already called when it happened: background on these drivers, not news):");
        foreach (var note in notes)
            sb.AppendLine($"- {(note.Lap > 0 ? $"Lap {note.Lap}: " : "")}{note.Text}");
    }

    private string NowDoing(CarState c)
    {
        // The checks run in order, so a car on pit road is reported as in the pits whatever its
        // surface or speed.
        if (c.OnPitRoad) return "in the pits";
        if (c.TrackSurface == 0) return "off the track right now";
        if (!_state.Speeds.TryGetValue(c.CarIdx, out var speed)) return "";
        // Speed is read as metres per second: times 3.6 gives km/h, e.g. 50 gives 180 km/h, and
        // under 3 counts as stationary. A car with no speed entry gets an empty note, which the
        // caller filters out.
        return speed < 3f ? "stationary right now" : $"doing {speed * 3.6:0} km/h right now";
    }

    /// <summary>How close the two cars are on track, for after a gap: " (about 8m, right on the
    /// tail)"; empty when the distance is unknown.</summary>
    private string GapNote(CarState ahead, CarState behind) =>
        _state.Closeness(ahead, behind) is { Length: > 0 } c ? $" ({c})" : "";

    /// <summary>A lap time to a tenth, rated against the other times shown: the quickest of
    /// them, or how far off it.</summary>
    private static string LapTimeNote(float time, List<float> times)
    {
        // DefaultIfEmpty stops Min throwing on an empty pool. With fewer than two distinct times
        // there is nothing to rate against. A time within 0.05s of the quickest counts as
        // quickest; 92.31 against 91.80 reads "0.5s off".
        var quickest = times.DefaultIfEmpty(time).Min();
        return LapTime.Format(time) + (times.Distinct().Count() < 2 ? ""
            : time - quickest < 0.05f ? " (the quickest shown)"
            : $" ({time - quickest:0.0}s off the quickest shown)");
    }

    private static string DescribeFlags(uint flags)
    {
        // Names come out in a fixed order; full-course caution suppresses local yellow through the
        // else branch.
        var names = new List<string>();
        if ((flags & 0x1u) != 0) names.Add("chequered");
        if ((flags & 0x10u) != 0) names.Add("red");
        if ((flags & 0xC000u) != 0) names.Add("full-course caution");
        else if ((flags & 0x108u) != 0) names.Add("local yellow");
        if ((flags & 0x2u) != 0) names.Add("white (final lap)");
        if ((flags & 0x200u) != 0) names.Add("one lap to green");
        if ((flags & 0x40u) != 0) names.Add("debris");
        if ((flags & 0x20u) != 0) names.Add("blue");
        if ((flags & 0x10000u) != 0) names.Add("black");
        if ((flags & 0x100000u) != 0) names.Add("meatball (repair)");
        if ((flags & 0x20000u) != 0) names.Add("disqualified");
        return string.Join(", ", names);
    }

    /// <summary>Splits a "Name: line" reply into its speaker and line; the lead voice
    /// when no one in the booth is named.</summary>
    private (CommentatorOptions Speaker, string Line) SplitSpeaker(string reply)
    {
        // Leading spaces, quotes, asterisks or underscores (markdown emphasis) may come before a
        // name of up to 40 characters with no colon or newline. Singleline lets the line after the
        // colon span several lines.
        var match = Regex.Match(reply, @"^[\s""*_]*([^:\n]{1,40}?)[\s*_]*:\s*(.*)$", RegexOptions.Singleline);
        if (match.Success)
        {
            var name = match.Groups[1].Value.Trim();
            // The name must match a booth member ignoring case; "Note: ..." or "1:21" leaves the
            // whole reply with the lead voice.
            if (Booth.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) is { } speaker)
                return (speaker, match.Groups[2].Value);
        }
        return (LeadVoice, reply);
    }

    /// <summary>Cuts a two-man reply at each "Name:" that starts a sentence or a line.</summary>
    private List<(CommentatorOptions Speaker, string Line)> SplitSpeakers(string reply)
    {
        // A solo booth never splits, so the reply goes to whoever its opening names, or to the
        // lead voice.
        if (!IsDuo) return [SplitSpeaker(reply)];

        // Longer names come first, so the alternation never stops at a shorter name that starts a
        // longer one.
        var names = string.Join("|", Booth.Select(c => Regex.Escape(c.Name)).OrderByDescending(n => n.Length));
        // A name counts as a speaker tag only after sentence-ending punctuation, a closing quote
        // or bracket, or at a line start. The lookbehind leaves that punctuation with the previous
        // piece. Prepending 0 and appending the length bracket the cut points.
        var starts = Regex.Matches(reply, @"(?<=[.!?…""'”)\]]\s*|\n\s*)[*_]*(?:" + names + @")[*_]*\s*:\s*", RegexOptions.IgnoreCase)
            .Select(m => m.Index)
            .Prepend(0)
            .Append(reply.Length)
            .ToList();

        var parts = new List<(CommentatorOptions Speaker, string Line)>();
        for (var i = 0; i < starts.Count - 1; i++)
        {
            // Each piece runs from one cut to the next, so text before the first tag becomes its
            // own piece; blank pieces are dropped.
            var part = reply.Substring(starts[i], starts[i + 1] - starts[i]).Trim();
            if (part.Length > 0) parts.Add(SplitSpeaker(part));
        }
        // When every piece is blank, the raw reply goes to the lead voice.
        return parts.Count > 0 ? parts : [(LeadVoice, reply)];
    }

    internal static string StripCameraOpener(string line)
    {
        // Only the first CameraOpener match is removed. If nothing changed, or nothing is left,
        // the line comes back untouched; otherwise its new first letter is capitalised.
        var stripped = CameraOpener.Replace(line, "", 1);
        if (stripped.Length == 0 || stripped == line) return line;
        return char.ToUpperInvariant(stripped[0]) + stripped[1..];
    }

    /// <summary>
    /// Spells numbers 0 to 99: 47 gives Tens[4], a hyphen and Digits[7], while 40 gives Tens[4]
    /// alone.
    /// </summary>
    private static string Words(int n) =>
        n < 10 ? Digits[n]
        : n < 20 ? Teens[n - 10]
        : Tens[n / 10] + (n % 10 == 0 ? "" : "-" + Digits[n % 10]);

    /// <summary>Spells race-clock readings out ("1:21.727" -> "one twenty-one point seven
    /// two seven", ".4s" -> "point four seconds") and writes "s" as seconds.</summary>
    internal static string SpokenTimes(string line)
    {
        // Three passes run in order: clock times, then bare decimals, then numbers with an "s"
        // unit. The lookarounds stop a match starting or ending inside a longer number. Seconds
        // under ten take "oh", and trailing zeros of the fraction are dropped: "1:05.20" gives
        // Words(1), "oh", Digits[5], "point", Digits[2].
        line = Regex.Replace(line, @"(?<![\d:.])(\d{1,2}):([0-5]\d)(?:\.(\d+))?(?![\d:])", m =>
        {
            var seconds = int.Parse(m.Groups[2].Value);
            var spoken = Words(int.Parse(m.Groups[1].Value)) + " " +
                         (seconds < 10 ? "oh " + Digits[seconds] : Words(seconds));
            var fraction = m.Groups[3].Value.TrimEnd('0');
            return fraction.Length > 0
                ? spoken + " point " + string.Join(' ', fraction.Select(ch => Digits[ch - '0']))
                : spoken;
        });
        // Matches ".4" or "0.4" and an optional s, sec, secs, second or seconds unit, which
        // becomes " seconds". Clock fractions are already words from the first pass.
        line = Regex.Replace(line, @"(?<![\d:.])0?\.(\d+)(\s*(?:s|secs?|seconds?)\b)?", m =>
            "point " + string.Join(' ', m.Groups[1].Value.Select(ch => Digits[ch - '0'])) +
            (m.Groups[2].Success ? " seconds" : ""));
        // Any remaining number followed by "s" gets the unit written out; "2.3s" gives "2.3
        // seconds", and exactly "1" takes the singular.
        return Regex.Replace(line, @"(?<![\d:.])(\d+(?:\.\d+)?)\s*s\b", m =>
            m.Groups[1].Value == "1" ? "1 second" : m.Groups[1].Value + " seconds");
    }

    /// <summary>The event's cars plus every driver (no pace car, no spectators) the line
    /// mentions.</summary>
    private List<int> FindSubjects(string line, IEnumerable<int> eventCars)
    {
        // Event cars come first, de-duplicated in their first order. Drivers the line mentions are
        // then added once each, skipping the pace car and spectators.
        var subjects = new List<int>(eventCars.Distinct());
        foreach (var driver in _state.Drivers.Values)
        {
            if (!driver.IsPaceCar && !driver.IsSpectator && !subjects.Contains(driver.CarIdx) && Mentions(line, driver))
                subjects.Add(driver.CarIdx);
        }
        return subjects;
    }

    /// <summary>
    /// An unknown car index counts as not mentioned.
    /// </summary>
    private bool Mentions(string line, int carIdx) =>
        _state.Drivers.TryGetValue(carIdx, out var driver) && Mentions(line, driver);
}
