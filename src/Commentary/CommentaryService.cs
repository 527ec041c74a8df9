using System.Text;
using IRSDKSharper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Director;
using evneRix.Events;
using evneRix.Speech;
using evneRix.Telemetry;
using OpenAI.Chat;

namespace evneRix.Commentary;

/// <summary>
/// Single writer of commentary. Every turn builds a prompt from (a) the last few
/// spoken lines, (b) the pending race events, and (c) a compact live data block.
/// That gives the LLM enough context for contextual, bespoke remarks while keeping
/// each call small and fast. Then, at most once per cooldown, it speaks.
/// Also records a match-report transcript of important events (outside pit lane).
/// </summary>
public sealed partial class CommentaryService : BackgroundService
{
    private readonly ChatClient _chat;
    private readonly RaceState _state;
    private readonly RaceEventBus _events;
    private readonly SpeechService _speech;
    private readonly LlmGate _gate;
    private readonly TranscriptWriter _transcript;
    private readonly BroadcastStatus _status;
    private readonly ReplayController _replay;
    private readonly InterestScorer _scorer;
    private readonly IOptions<DirectorOptions> _director;
    private readonly IOptions<LeagueOptions> _league;
    private readonly IOptions<SpeechOptions> _speechOptions;
    private readonly ILogger<CommentaryService> _logger;
    internal readonly List<RaceEvent> _pending = [];
    /// <summary>
    /// Starting the clock at construction means the first cooldown is measured from start-up, not
    /// from the earliest possible time.
    /// </summary>
    private DateTime _lastSpoke = DateTime.UtcNow;
    /// <summary>
    /// Volatile because the pause flag may be read off the commentary loop's thread.
    /// </summary>
    private volatile bool _wasPaused;
    /// <summary>
    /// While paused, queued lines can still drain if they are imminent - a filler line started moments
    /// before pause should not cut out, and this also keeps the lead's opening line from wedging the boot
    /// behind a failed warm-up. Further off than this (or older once resumed) and it waits for the resume
    /// or its own expiry instead of airing late or in the wrong order.
    /// </summary>
    private const double PausedLineMaxSeconds = 10;

    // Priority of what is going out now (0 = filler).
    private int _onAirPriority;
    // Topic of what we last covered (highest-scoring driver of our last spoken line), for repetition detection.
    private string? _lastTopic;

    /// <summary>
    /// Replays waiting to air, together with when the last one went out.
    /// </summary>
    private readonly List<ReplayItem> _replays = [];
    private DateTime _lastReplay = DateTime.MinValue;
    // Replays already shown: the replay time span they covered, the cars in them, and when they aired.
    private readonly List<(double FirstTime, double LastTime, HashSet<int> Cars, DateTime At)> _shownReplays = [];
    // Latest recap from the highlight reel. Lets an incident (e.g. a double spin) lead with the fastest pass it contains rather than a
    // later pass in the same window, without stretching the incident's own clip.
    private IReadOnlyList<RaceHighlight> _highlightReel = [];
    /// <summary>
    /// These once-per-session flags stop the wrap-up, sign-off and welcome from being spoken more
    /// than once.
    /// </summary>
    private bool _wrapUpSaid;
    private bool _signedOff;
    private bool _welcomed;
    // Tried this live period? (so a quiet welcome isn't retried every second).
    private bool _welcomeTried;
    private DateTime? _liveSince;
    /// <summary>Broadcast introduction: held until this long after going live, so it often becomes the opening line (the clips keep playing until the commentary's first lines are ready).</summary>
    private const double WelcomeDelaySeconds = 10;
    private const int MaxPriority = 10;
    /// <summary>The stream's site, for the signoff.</summary>
    private const string Site = "racebooth.example";
    /// <summary>
    /// Cars whose finish has been called, plus cars already logged as called out of order. Both are
    /// reset when Finished empties.
    /// </summary>
    private readonly HashSet<int> _resultsCalled = [];
    private readonly HashSet<int> _outOfOrderLogged = [];

    /// <summary>The lead caller's default persona, when none is configured.</summary>
    private const string DefaultPersona = """
        Call it like a top-flight live TV play-by-play caller: high energy, quick-witted and genuinely thrilled by wheel-to-wheel racing.
        Build drama - rising excitement for big moments, a knowing laugh at calamity, and real affection for the cars and the people
        driving them. Sound live, not scripted: punchy verbs, short clauses, the odd question to the audience, and a sense of what
        might happen next.
        """;
    /// <summary>A co-commentator's defaults (the analyst): the big picture, strategy, the bench, and banter with the lead caller.</summary>
    private const string DefaultColourPersona = """
        The analyst and strategist: warm, dry and funny, with real opinions. Leaves the incidents and big calls to the lead and
        steps back to the bigger picture: the story of each driver's race since the start, who is quietly impressing and who is having
        a day to forget, who has been stuck behind whom and what they'll need to do about it, and how the gaps and the laps left
        are likely to play out. Reacts to the lead's calls and teases them now and then. Never shouts over the action.
        """;
    /// <summary>One rule both prompts share about contact that isn't confirmed: it stays worded as a possible touch and never names who touched whom.</summary>
    private const string SuspectedContactRule = """
        The contact isn't confirmed, and nothing says which car hit the other: say the two appeared to touch or came together, never that one of them hit, nudged or pushed the other, and don't blame either driver.
        """;
    /// <summary>
    /// Capping a drive-through to a point-blank off's length wrongly called a one-second drive-through a
    /// time loss, which the scorer then treats as the driver's own cost - and then won't shout about the
    /// same off again, a minute later. Four seconds is about the shortest length any drive-through needs,
    /// so no off that genuinely cost one reads as doing nothing. The second is what it makes one worth:
    /// the cost's own minimum, next to what a nudged car proves by stopping dead with a clear track ahead
    /// of it.
    /// </summary>
    private const double OffHoldSeconds = 4;
    private const double OffCostSeconds = 1;
    /// <summary>
    /// A finisher line described someone who had already rejoined the track as rejoining it now: the line
    /// outlived a 10-second off by twenty seconds. Incidents outlast ordinary events so a mishap the data
    /// still shows as stopped - a pit stop runs longer - isn't retired while it is still on screen.
    /// </summary>
    private const double IncidentMaxAgeSeconds = 15;
    /// <summary>The most finishers named in one line.</summary>
    private const int MaxFinishersPerLine = 6;
    private const double OpeningSeconds = 60;
    private int _racingSession = -1;
    private double _racingSince = double.NaN;
    private const int MaxQueuedReplays = 3;
    private const double ReplayExpirySeconds = 60;
    private const double HeavyContactExpirySeconds = 120;
    private const double SameMomentSeconds = 8;
    private readonly List<(double Time, HashSet<int> Cars)> _watched = [];
    private const double WatchedKeepSeconds = 150;
    private const double WatchedLeadSeconds = 2;
    private const double PassRepeatSeconds = 240;
    private const double HighlightExtraLeadSeconds = 5;
    private DateTime _lastStoryline = DateTime.MinValue;
    private readonly Dictionary<string, (DateTime At, int Count)> _toldStories = [];
    private const double StorylineRepeatSeconds = 300;
    private const double StorylineOnScreenBonus = 20;
    private const double StoryShotSeconds = 20;
    private readonly List<string> _storyTexts = [];
    private const int MaxStoryTexts = 10;
    private readonly Queue<(string Speaker, int Words)> _talk = new();
    private const int TalkWindowLines = 12;
    private const int TalkMinLines = 4;
    private const int MaxStoryNotes = 6;
    private const double StoryMinAgeSeconds = 60;

    public CommentaryService(ChatClient chat, RaceState state, RaceEventBus bus, SpeechService speech, LlmGate gate,
        TranscriptWriter transcript, BroadcastStatus status, ReplayController replay, InterestScorer scorer,
        IOptions<DirectorOptions> director, IOptions<LeagueOptions> league, IOptions<SpeechOptions> speechOptions, ILogger<CommentaryService> logger)
    {
        (_chat, _state, _events, _speech, _gate, _transcript, _status, _replay, _scorer, _director, _league, _speechOptions, _logger) =
            (chat, state, bus, speech, gate, transcript, status, replay, scorer, director, league, speechOptions, logger);
    }

    /// <summary>
    /// Hold while iRacing is paused and dump what's playing. Returns true while paused (skip this tick).
    /// </summary>
    private bool HoldForPause()
    {
        // Only the first paused tick takes the second case, so speech is silenced and the hold
        // logged once per pause. Later paused ticks match no case and fall through to return true,
        // which keeps this tick skipped without silencing again.
        switch (_state.Paused)
        {
            case false:
                // Clearing the flag on resume lets the next pause silence and log once more.
                _wasPaused = false;
                return false;
            case true when !_wasPaused:
                _wasPaused = true;
                _speech.Silence();
                _logger.LogInformation("iRacing paused: commentary, cameras and replays on hold");
                break;
        }

        return true;
    }

    /// <summary>The booth, lead first: every configured voice if that's set, otherwise one voice built from the main options (so existing setups work unchanged).</summary>
    private IReadOnlyList<CommentatorOptions> Booth => _speechOptions.Value.Booth(_league.Value);

    /// <summary>
    /// Booth is expected to always hold at least the lead, because index 0 is read without a check.
    /// </summary>
    private CommentatorOptions LeadVoice => Booth[0];

    private bool IsDuo => Booth.Count > 1;

    /// <summary>How a line can refer to the stream: the league's name when there is one, otherwise just the livestream.</summary>
    private string StreamName => !string.IsNullOrWhiteSpace(_league.Value.Name) ? $"the \"{_league.Value.Name}\" iRacing league livestream" : "an iRacing livestream";

    /// <summary>
    /// Who is speaking and how the exchange works. One lead, or a lead and co-commentators trading lines of dialogue:
    /// the model picks whoever reacts best, so it isn't a turn-taking pattern the viewer can hear coming.
    /// </summary>
    private string BoothPrompt
    {
        get
        {
            // A single voice gets a plain persona prompt with no speaker-name prefix rule.
            // Booth[1] is only read below, when there is more than one voice.
            if (!IsDuo)
            {
                return $"""
                    You are {LeadVoice.Name}, the lead commentator for {StreamName}.
                    {LeadVoice.Persona ?? _league.Value.Persona ?? DefaultPersona}
                    """;
            }

            StringBuilder b = new();
            b.AppendLine($"You write the commentary booth for {StreamName}. On air:");
            // The lead's persona falls back from the voice's own setting, to the league's, to the
            // built-in default. Co-commentators skip the league persona and go straight to the
            // analyst default.
            b.AppendLine($"- {LeadVoice.Name} (lead, play-by-play caller): {OneLine(LeadVoice.Persona ?? _league.Value.Persona ?? DefaultPersona)}");
            foreach (CommentatorOptions colour in Booth.Skip(1))
            {
                b.AppendLine($"- {colour.Name} (co-commentator): {OneLine(colour.Persona ?? DefaultColourPersona)}");
            }

            // The example speaker is the first co-commentator. This only runs when IsDuo is true,
            // so Booth[1] exists.
            b.Append($"""
                Each reply is ONE line spoken by ONE of them: start it with the speaker's name and a colon, e.g. "{Booth[1].Name}: ...".
                {LeadVoice.Name} calls the action: every incident (offs, spins, contact, stopped cars), every pass and every big moment.
                The others give the bigger picture rather than restating the action: the story of the whole race, strategy and opinion
                (who's climbed or fallen furthest and why, who's stuck behind whom, how a chase will play out by the flag), plus colour
                and humour, and they react to what was just said.
                Pick whoever fits the moment best and let the conversation flow: share the lines out, and never the same speaker
                many times running. They may address each other by first name now and then, but not every line.
                """);
            return b.ToString();
        }
    }

    /// <summary>Collapses a persona to a single line, for the booth-at-a-glance summary.</summary>
    private static string OneLine(string s) => s.ReplaceLineEndings(" ").Trim();

    /// <summary>
    /// The raw string starts with a blank line, which separates the booth text from the rules when
    /// the two are joined.
    /// </summary>
    private string SystemPrompt => BoothPrompt + """

Speak naturally, as if live on air.
Rules: ONE short sentence (max 20 words) unless told otherwise. Less is more - leave room for the pictures.
No emojis, no stage directions, no markdown.
Viewers can see the drivers listed under "ON SCREEN NOW". Talk about them, above all the camera focus.
You may name off-screen drivers when they matter to the story (the leader, whoever is ahead or behind, a rival), but only
ones given in the data; never invent or guess a driver.
NEVER say "a car", "the car", "another car", "the car ahead" or "the car behind": always name the driver (surname is fine).
Use driver names (surname is fine). Don't repeat recent lines or their ideas. Never invent facts not in the data.
Never mention the camera or shot (no "Camera on...", "On camera...", "On board with..."): viewers can see who's on screen, so just talk about them.
Vary how you open each line; don't start the way any of your recent lines started.
Use stock exclamations ("what a scrap!", "what a moment!", "what a drive!") sparingly: at most one line in four,
and never one you've used in your recent lines. Most lines should just describe the action.
Keep it human and non-technical: talk about the racing, the drivers, the drama and the fun. Avoid numbers and jargon.
Tyres, temperatures, weather and grip are background knowledge: only bring them up rarely (at most one line in six),
when they clearly explain what's happening (e.g. rain arriving), and then in plain words.
Never comment on tyre age, wear, degradation or "fading" tyres, and never suggest anyone should pit for tyres: in these
races nobody is really changing tyres, so tyre age is not part of the story.
The exception is when conditions are changing (a weather event, or the conditions trend): then say what's changing and
what it means for grip and lap times; you may give the track temperature then, rounded.
Never quote speeds, stint lengths or incident counts.
Gaps and lap times: only occasionally, when they really matter. Say gaps in words ("just over a second"), never "0.7s".
Only say a driver is "on the tail", "on the bumper", "right behind" or "all over" someone when they're under 10m apart
(the data says "right on the tail"). At 10-50m they're within range or a few lengths back, not on the tail; beyond that there's a gap.
A small gap is a fight, not a chase: only say a driver is catching, closing on, reeling in or hunting down another when
their data says "catching the car ahead" (or an event says so), and only say one is pulling away or dropping back when the
data says that. A driver who has just lost a place to the car ahead is hanging on or fighting back, not catching them.
Lap times are given to a tenth (1:32.5) - say "a one thirty-two point five"; thousandths only when you're given them.
Before the start (formation or parade laps) and after the chequered flag, do NOT do running-order commentary: no positions,
gaps, intervals or who's ahead of whom. Exception: on the grid walk, say where the drivers in that row start. After the flag, finishing results are fine.
In qualifying, talk about lap times, who is provisionally where on the grid, who still has time for another flying lap
and who is on their last chance, and how the track is evolving. Respect the session's rules as given: never say a driver
can still improve unless the data says they have a lap left, and a driver whose lap has been invalidated by going off track can't improve on it.
"EARLIER IN THIS RACE" is your memory of what has already happened to the drivers on screen. Refer back to it when it adds
to the story (a recovery after a spin, a repeat offence, two drivers meeting again, a stop that paid off), in the past tense
and saying roughly when - but at most one line in three, never as if it were news, and never the same moment twice running.
Only say a car is "rejoining", "getting back on" or "returning" to the track if its data says it is doing under 16 km/h
(10 mph) or is stationary. Anything faster has not slowed to rejoin: it has just kept going, so say it ran wide or went
off and carried on, and never describe it as gingerly, cautious, careful, limping, nursing it or tentative unless the data says so.
A car heading out onto the track for the first time this session is not rejoining or returning: it is going out.
Events may be a few seconds old by the time you speak: if one says it happened a few seconds ago, describe it in the past tense
("he's had a big moment there") and say what the car is doing now.
""";

    /// <summary>How close (metres) a driver must be to your focused car to count as "in frame" - for the under-10m call.</summary>
    private double OnScreenRange => _league.Value.OnScreenRangeMeters;

    /// <summary>
    /// What to say when another lap has come in since this one went in, so a qualifying line isn't left
    /// stuck describing a position the order has since moved on from ("P5" at P2-now). The event still
    /// reports the position held when the lap was set, so without this the line says something the
    /// order contradicts. Empty while the lap really is still where it went in.
    /// </summary>
    private string QualifyingSince(RaceEvent e)
    {
        if (e.ProvisionalPos <= 0 || e.CarIdx < 0 || _state.Latest is not { } snap)
        {
            return "";
        }

        // Ranks every car that has a best lap, fastest first. FindIndex gives -1 for a car with no
        // lap yet, and the +1 turns that into 0. For example, a lap that went in at P5 and now
        // sits second in the list gives now = 2.
        int now = snap.Cars.Where(c => c.BestLapTime > 0)
            .OrderBy(c => c.BestLapTime).ToList()
            .FindIndex(c => c.CarIdx == e.CarIdx) + 1;

        // A car with no ranked lap (0), or one still at the position it went in at, gets no extra
        // text. So the event's own position only stands when the live order still agrees with it.
        return now <= 0 || now == e.ProvisionalPos
            ? ""
            : $" - BUT other times have come in since: {_state.DriverName(e.CarIdx)} is now provisional P{now}, not P{e.ProvisionalPos}. " +
              $"Say P{now}, and don't claim any order this event gives that has since changed";
    }

    /// <summary>Is this an off with a measured time loss and no heavy contact?</summary>
    private static bool IsTimedOff(RaceEvent e) =>
        e.Type == RaceEventType.OffTrack && e.TimeLost is not null && !e.HeavyContact;

    /// <summary>
    /// A timed off that has cost nothing yet: under a second lost and no places.
    /// </summary>
    private static bool CostNothingYet(RaceEvent e)
    {
        // IsTimedOff already ensures TimeLost is not null. Exactly 1 second or any place lost
        // counts as a cost, matching the "at least a whole second" threshold in Notable and Cost.
        return IsTimedOff(e) && e.TimeLost is < OffCostSeconds && e.PlacesLost == 0;
    }

    /// <summary>Still wheel to wheel with someone just behind the mishap car? If so, a pass there is live action and the off is worth remembering.</summary>
    private bool StillFighting(RaceEvent e)
    {
        if (_state.Latest is not { } snap)
        {
            return false;
        }

        CarState? from = snap.Cars.FirstOrDefault(c => c.CarIdx == e.CarIdx);
        CarState? other = snap.Cars.FirstOrDefault(c => c.CarIdx == e.OtherCarIdx);
        // Both cars must be classified and out on track. A car in the pits isn't fighting anyone,
        // however close the gap reads.
        if (from is not { Position: > 0 } || other is not { Position: > 0 } || from.OnPitRoad || other.OnPitRoad)
        {
            return false;
        }

        (CarState front, CarState back) = from.Position < other.Position ? (from, other) : (other, from);
        // When the interval can't be measured (not finite, or zero or negative), track distance
        // decides instead: 50 m or less counts as still fighting, and an unknown distance counts
        // as not fighting.
        double gap = _state.Interval(front, back);
        if (!double.IsFinite(gap) || gap <= 0)
        {
            double? metres = _state.MetersBetween(front, back);
            return metres is <= 50;
        }

        // Allows half as much gap again as a battle. With BattleGapSeconds at 1.0, anything up to
        // 1.5 s still counts.
        return gap <= _director.Value.BattleGapSeconds * 1.5;
    }

    /// <summary>
    /// A mishap interesting enough to interrupt for.
    /// </summary>
    private bool BigMishap(RaceEvent e) =>
        InterestScorer.IsMishap(e.Type) && e.Interest >= _director.Value.MinInterruptInterest;

    /// <summary>
    /// Whether a mishap is worth airing: a big one, a stopped car or crash, heavy contact, places lost
    /// or at least a whole second lost - unless it is a timed off that has cost nothing yet.
    /// </summary>
    private bool Notable(RaceEvent e) =>
        InterestScorer.IsMishap(e.Type) && !CostNothingYet(e) &&
        (BigMishap(e) || e.Type is RaceEventType.Stopped or RaceEventType.Crash ||
         e.HeavyContact || e.PlacesLost > 0 || e.TimeLost is >= OffCostSeconds);
    /// <summary>
    /// How long an event stays worth reporting, given what it was. An event should only ask for as long
    /// as it genuinely goes stale: a long-gone crash being reported as fresh is how "he's spun because of
    /// the rain" got said about a clear early crash, and a short window clipped a fast one before its line
    /// could take the floor.
    /// </summary>
    private double MaxAge(RaceEvent e)
    {
        // An event's own MaxAgeSeconds always wins. Otherwise priority 9 or 10 (MaxPriority - 1
        // and up), or a big mishap, gets double the league window. For example, a window of 8 s
        // becomes 16 s.
        double seconds = e.MaxAgeSeconds ?? (e.Priority >= MaxPriority - 1 || BigMishap(e)
            ? _league.Value.EventMaxAgeSeconds * 2
            : _league.Value.EventMaxAgeSeconds);

        // A notable mishap stays current at least as long as IncidentMaxAgeSeconds, so it isn't retired
        // while the data still shows the car out there.
        if (Notable(e))
        {
            // This is a floor, not a cap. A window already longer than 15 s is kept as it is.
            seconds = Math.Max(seconds, IncidentMaxAgeSeconds);
        }

        // The extra 4 seconds for a timed off comes on top of everything else. For example, a
        // notable timed off with an 8 s league window gets 15 + 4 = 19 s.
        return seconds + (IsTimedOff(e) ? OffHoldSeconds : 0);
    }

    /// <summary>
    /// What a reported mishap has cost its driver so far, as details a line can work in: places lost, and
    /// a time loss of at least a whole second.
    /// </summary>
    private string Cost(RaceEvent e)
    {
        // Only mishaps with a known car get a cost. Every other event, or one with no car (index
        // below 0), adds nothing to the line.
        if (!InterestScorer.IsMishap(e.Type) || e.CarIdx < 0)
        {
            return "";
        }

        List<string> parts = [];
        if (e.PlacesLost > 0)
        {
            parts.Add(e.PlacesLost == 1 ? "a place" : $"{e.PlacesLost} places");
        }

        if (e.TimeLost is >= OffCostSeconds)
        {
            // Math.Round uses banker's rounding by default, so 2.5 s reads as "about 2 seconds"
            // and 3.5 s as "about 4 seconds". Because of the threshold, the text never says zero
            // seconds.
            parts.Add($"about {Math.Round(e.TimeLost.Value):0} seconds");
        }

        // With nothing lost yet, the line gets no cost clause at all instead of an empty one.
        if (parts.Count == 0)
        {
            return "";
        }

        // With several cars involved, the cost is worded without a name. The figures belong to the
        // event's main car, but that car may not be the one the line is about.
        string driver = e.Cars.Count() == 1 ? _state.DriverName(e.CarIdx) : "the worst-hit of them";
        return $" (so far it has cost {driver} {string.Join(" and ", parts)})";
    }


    /// <summary>
    /// Whether every car the event names is in <paramref name="onScreen"/>.
    /// </summary>
    private static bool IsOnScreen(RaceEvent e, HashSet<int> onScreen) => (e.CarIdx < 0 || onScreen.Contains(e.CarIdx)) && (e.OtherCarIdx < 0 || onScreen.Contains(e.OtherCarIdx));


    #region Finish order

    /// <summary>The finishers due, ordered as the field classified them, held back from a final classification until the cars ahead are known.</summary>
    internal List<RaceEvent> FinishersInOrder()
    {
        // A fresh attempt (the grid's back at a start) wipes what the last one called and may call again:
        // events leave the pending list on their own schedule, so the sets can hold a car that will never
        // leave them, and the timeout runs much longer than any attempt.
        if (_state.Finished.IsEmpty)
        {
            // Both sets are keyed by car index and only clear here. Without this, a restart would
            // keep treating earlier finishers as already called or already logged.
            _resultsCalled.Clear();
            _outOfOrderLogged.Clear();
        }

        // Finish-line events leave in finishing order, never in the order they arrived.
        List<RaceEvent> finishers = [.. _pending.Where(e => e.Type == RaceEventType.FinishLine).OrderBy(FinishOrder)];
        // Once results are in, the classification is settled, so everything pending goes out
        // without holding back.
        if (finishers.Count == 0 || _state.ResultsIn)
        {
            return finishers;
        }

        if (_state.Latest is not { } snap)
        {
            return finishers;
        }

        // Cars still to take the flag.
        List<CarState> stillToCome = _state.YetToFinish(snap);

        // A finisher called before the places ahead of it are settled can be announced against the wrong rival, so a place
        // is waited for, but only while the car can still be out there: a straggler short of the timing loop may never arrive.
        int firstStillToCome = stillToCome.Select(_state.ClassifiedPosition).DefaultIfEmpty(int.MaxValue).Min();
        // Allows a quarter more than the slowest lap. For example, an 80 s slowest lap gives 100
        // s. Here it only appears in the log line.
        double timeout = _state.SlowestLapSeconds * 1.25;
        // A single Final approach releases every pending finisher. Otherwise only the leading run
        // of Early ones goes, stopping at the first finisher that isn't Early, so a later finisher
        // is never called ahead of an earlier one that's still waiting.
        List<RaceEvent> runnable = finishers.Any(e => _state.FinishApproach(e) == FinishApproach.Final)
            ? finishers
            : finishers.TakeWhile(e => _state.FinishApproach(e) == FinishApproach.Early).ToList();

        foreach (RaceEvent e in runnable)
        {
            // The position this car signs off with.
            int pos = _state.Finished.GetValueOrDefault(e.CarIdx);
            // Blockers are cars holding a better race position that haven't taken the flag yet. A
            // car missing from Finished gets pos 0, so it never has any blockers.
            List<KeyValuePair<int, int>> blockers = _state.RacePositions
                .Where(kv => kv.Value < pos && !_state.Finished.ContainsKey(kv.Key))
                .OrderBy(kv => kv.Value).ToList();
            // HashSet.Add returns false for a car already logged, so the out-of-order warning
            // appears at most once per car per attempt. The car is still returned in runnable
            // either way, since this loop only logs and never holds anyone back.
            if (blockers.Count == 0 || !_outOfOrderLogged.Add(e.CarIdx))
            {
                continue;
            }

            // When no car is still to come, the log shows P0 rather than int.MaxValue.
            _logger.LogInformation(
                "Calling {Driver} P{Pos} before cars classified ahead: {Ahead}. Waited {Age:0}s (timeout {Timeout:0}s), first still to come P{First}",
                _state.DriverName(e.CarIdx), pos, string.Join("; ", blockers.Select(ClassifiedBehind)),
                (DateTime.UtcNow - e.CreatedAt).TotalSeconds, timeout, firstStillToCome == int.MaxValue ? 0 : firstStillToCome);

            string ClassifiedBehind(KeyValuePair<int, int> kv) =>
                $"{_state.DriverName(kv.Key)} still behind P{kv.Value}";
        }

        return runnable;
    }

    #endregion

}
