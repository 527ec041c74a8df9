/*
 * Part of the commentary service that decides what a line may say and when an event is worth a
 * line. It holds a whole-word driver-name matcher, fixed phrase pools for each session phase and
 * story kind, number-word tables, a regex for lines that open by naming the camera, small
 * predicates that screen events by age, priority and type, and two nested types: one groups
 * related events into a replay, the other tracks a replay that is being shown and spoken.
 */
using System.Text.RegularExpressions;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Events;
using evneRix.Telemetry;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Extensions.Hosting;

namespace evneRix.Commentary;

public sealed partial class CommentaryService : BackgroundService
{
    /// Does a line name this driver? The full name, the surname, or the first names, each matched
    /// as a whole word and ignoring case.
    static bool Mentions(string line, DriverInfo d)
    {
        // Without this guard an empty name would match every line, because Contains with an empty
        // string is true.
        if (string.IsNullOrWhiteSpace(d.Name))
        {
            return false;
        }

        // Removing empty entries keeps double spaces from producing blank parts that would break
        // the surname and first-name picks.
        var parts = d.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The surname: the last part of three or more characters that starts with a letter.
        var surname = parts.Where(p => p.Length >= 3 && char.IsLetter(p[0])).LastOrDefault();
        // First names are only taken when there are three or more parts; for "Jo de Ruiter" this
        // gives "Jo de" and the surname is "Ruiter", while a two-part name gets no first-name
        // match.
        var first = parts.Length >= 3 ? string.Join(' ', parts[..^1]) : null;
        // The full name is a plain substring test, so only the surname and first-name checks need
        // word boundaries.
        return line.Contains(d.Name, StringComparison.OrdinalIgnoreCase)
               || surname is not null && Regex.IsMatch(line, @"\b" + Regex.Escape(surname) + @"\b", RegexOptions.IgnoreCase)
               || first is not null && Regex.IsMatch(line, @"\b" + Regex.Escape(first) + @"\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Phrase pools, one per session phase, each naming a thing a line may talk about.
    /// </summary>
    static readonly string[] RacingTopics =
        ["the scrap around them, or whether they're catching anyone",
         "their car and team, with a touch of humour",
         "how their race has gone so far",
         "what they need to do next in this race",
         "the driver, with a touch of humour"];

    static readonly string[] PreRaceTopics =
        ["the driver, their team and their car, with a touch of humour",
         "the anticipation of the start and what the driver needs to do",
         "the track and what it demands of a car like this"];

    static readonly string[] PostRaceTopics =
        ["their result and how their race went",
         "how they'll feel about the result and what they'll take from it"];

    static readonly string[] QualifyingTopics =
        ["where they are on the provisional grid and whether they still have time to improve",
         "what this lap or run means for them, and how much time is left",
         "how the track and conditions are changing and what that does for their chances",
         "their car and team, with a touch of humour"];

    /// <summary>
    /// Index 0 is empty so that the index equals the number, covering 1 to 19.
    /// </summary>
    static readonly string[] OrdinalUnits = ["", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth",
                               "tenth", "eleventh", "twelfth", "thirteenth", "fourteenth", "fifteenth", "sixteenth",
                               "seventeenth", "eighteenth", "nineteenth"];
    /// <summary>
    /// Indexed by the tens digit, with slots 0 and 1 empty because 1 to 19 have their own words;
    /// only tens digits 2 to 5 have entries.
    /// </summary>
    static readonly string[] OrdinalTens = ["", "", "twentieth", "thirtieth", "fortieth", "fiftieth"];
    static readonly string[] TensWords = ["", "", "twenty", "thirty", "forty", "fifty"];

    /// <summary>
    /// Short framing phrases keyed by the kind of story, with "any" as the general pool; a phrase
    /// may appear under several keys.
    /// </summary>
    static readonly Dictionary<string, string[]> Framings = new()
    {
        ["climber"] = ["one to watch", "keep an eye on", "quietly having a superb race", "flying under the radar", "the drive of the day so far",
               "making serious progress", "the real star", "deserves a mention", "a proper charge", "cutting through the field"],
        ["fightback"] = ["one to watch", "the comeback of the race", "refusing to give up", "keep an eye on", "fought all the way back", "won't lie down", "a gritty recovery"],
        ["slump"] = ["a race to forget", "not a good day for", "it's unravelled for", "hasn't gone to plan", "a long afternoon for", "the team won't be happy",
               "damage limitation now", "going the wrong way"],
        ["stuck"] = ["looking for a way past", "running out of patience", "needs to make something happen", "a waiting game", "the pressure is building", "can't find a way through",
               "a cork in the bottle"],
        ["train"] = ["a cork in the bottle", "holding everyone up", "a queue forming", "something has to give", "the pressure is building"],
        ["chase"] = ["the gap is coming down", "watch this space", "on the hunt", "could go down to the wire", "time is running out", "one to watch", "reeling them in"],
        ["lead"] = ["in control", "under pressure", "the one everyone's chasing", "can they hold on", "making it look easy", "far from over"],
        ["pace"] = ["one to watch", "the quickest car out there", "setting the pace", "a real turn of speed", "keep an eye on"],
        ["any"] = ["the story of the race", "worth a mention", "don't write them off", "what a race they're having"],
    };

    /// <summary>
    /// Matches an opener such as "The camera's now on" or "On board with" at the start, but only if
    /// a dash, comma, colon or hyphen follows within 40 characters; because the lookahead consumes
    /// nothing, the match covers just the opener and not the name after it.
    /// </summary>
    static readonly Regex CameraOpener = new(
        @"^(?:the\s+)?(?:camera(?:'s|\s+is)?\s+(?:now\s+)?on|on\s+camera(?:\s+now)?(?:\s+with|\s*:)?|on\s+board\s+with)" +
        @"\s+(?=[^,—–]{1,40}?\s*[—–,:-])",
        RegexOptions.IgnoreCase);

    static readonly string[] Digits  = ["zero", "one", "two", "three", "four", "five",
                               "six", "seven", "eight", "nine"];
    static readonly string[] Teens   = ["ten", "eleven", "twelve", "thirteen", "fourteen",
                               "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];
    static readonly string[] Tens    = ["", "", "twenty", "thirty", "forty", "fifty"];

    /// <summary>
    /// Age is measured against UtcNow, so CreatedAt must be in UTC for the comparison with MaxAge
    /// to hold.
    /// </summary>
    internal bool IsTooOld(RaceEvent e)
        => (DateTime.UtcNow - e.CreatedAt).TotalSeconds > MaxAge(e);

    /// <summary>
    /// Only battles can be over; every other type gives false.
    /// </summary>
    internal bool IsBattleOver(RaceEvent e)
        => e.Type == RaceEventType.Battle && !StillFighting(e);

    /// <summary>
    /// Events with priority 9 or more, notable events and finish-line events are never minor.
    /// </summary>
    internal bool IsMinor(RaceEvent e)
        => e.Priority < 9 && !Notable(e) && !(e.Type == RaceEventType.FinishLine);

    /// <summary>
    /// Cars missing from Finished get int.MaxValue, so they sort after every car that has finished.
    /// </summary>
    private int FinishOrder(RaceEvent e)
        => _state.Finished.GetValueOrDefault(e.CarIdx, int.MaxValue);

    /// <summary>
    /// These are the event types that describe a situation lasting over time rather than a single
    /// moment.
    /// </summary>
    internal static bool IsOngoing(RaceEvent e)
        => e.Type is RaceEventType.OffTrack or RaceEventType.Battle or RaceEventType.Stopped or RaceEventType.Crash;

    private void MarkGridWalkDone(CommentaryLine line)
        => _state.GridWalkDone = line.Done;

    /// <summary>
    /// An event may be called while another car is on screen if it allows it itself or is notable.
    /// </summary>
    internal bool MayCallOffScreen(RaceEvent e)
        => e.AllowOffScreen || Notable(e);

    private bool MayCallOffScreenToo(RaceEvent e)
        => e.AllowOffScreen || Notable(e);

    /// <summary>
    /// Groups related events around the first one, pooling their cars and taking the highest
    /// interest among them.
    /// </summary>
    internal sealed class ReplayItem
    {
        public ReplayItem(RaceEvent first)
        {
            First = first;
            Events = [first];
            Cars = [.. first.Cars];
            // Start and end both begin at the first event's impact time, giving a window of zero
            // length.
            SessionTime = Impact(first);
            End = Impact(first);
            CreatedAt = first.CreatedAt;
            // Situation is init-only, so it can be set only in an object initializer; until then
            // it is empty.
            Situation = "";
            AgeFrom = first.CreatedAt;
        }

        public RaceEvent First { get; set; }
        public List<RaceEvent> Events { get; }
        public HashSet<int> Cars { get; }
        public double SessionTime { get; set; }
        public double End { get; set; }
        public DateTime CreatedAt { get; }
        public int Lap { get; init; }
        public string Situation { get; init; }
        public DateTime AgeFrom { get; set; }

        public bool IsPass => First.Type is RaceEventType.Overtake or RaceEventType.LeaderChange;

        public double Interest => Events.Max(e => e.Interest);
        public bool HeavyContact => Events.Any(e => e.HeavyContact);
        /// <summary>
        /// Replays that must be shown use the heavy-contact expiry; all others use the plain replay
        /// expiry.
        /// </summary>
        public double ExpirySeconds => MustShow ? HeavyContactExpirySeconds : ReplayExpirySeconds;

        /// <summary>
        /// Heavy contact, a stopped car or a crash in any grouped event forces the replay to be
        /// shown.
        /// </summary>
        public bool MustShow => HeavyContact || Events.Any(e => e.Type is RaceEventType.Stopped or RaceEventType.Crash);
    }

    private sealed class ReplayDraft
    {
        public required CancellationTokenSource Cts { get; init; }
        /// <summary>
        /// Continuations run asynchronously, so setting the result does not run awaiting code on
        /// the setter's thread.
        /// </summary>
        public TaskCompletionSource<bool> Shown { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Starts as a completed false task, so awaiting it before a real task is assigned yields
        /// false at once.
        /// </summary>
        public Task<bool> Speak { get; set; } = Task.FromResult(false);
        public CommentaryLine Said { get; set; }
    }
}
