using evneRix.Config;
using evneRix.Telemetry;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace evneRix.Events;

/// <summary>
/// Decides what's worth saying. Don't fire per-car spam: surface NEW moments.
/// </summary>
public sealed partial class RaceEventDetector : BackgroundService
{
    private readonly RaceState _state;
    private readonly RaceEventBus _bus;
    private readonly InterestScorer _scorer;
    private readonly IOptions<DirectorOptions> _options;
    private readonly IOptions<LeagueOptions> _league;
    private readonly ILogger<RaceEventDetector> _logger;

    // iRacing session states (irsdk_SessionState).
    private const int SessionStateParade = 3;                   // parade laps
    private const int SessionStateRacing = 4;                   // green flag

    // irsdk_TrkLoc, where a car is on track.
    private const int SurfaceOffTrack = 0;
    private const int SurfaceOnTrack = 3;
    private const int SurfaceApproachingPits = 2;

    // A sudden stop: a hard crash costs nearly all the speed inside a second or two.
    private const double CrashWindowSeconds = 1.0;
    private const float CrashMinPeakSpeed = 25f;                // had to be going properly (m/s)
    private const float CrashMinSpeedLoss = 22f;                // lost at least this much of it
    private const float CrashMaxRemainingFraction = 0.30f;      // now down to ~30% or less

    // A slower kind of stop: the same loss of speed scrubbed off over a couple of seconds.
    private const double SlowCrashWindowSeconds = 2.0;
    private const float SlowCrashMinPeakSpeed = 25f;
    private const float SlowCrashMinSpeedLoss = 24f;
    private const float SlowCrashMaxRemainingFraction = 0.50f;  // ends up below this of its peak

    // How fast a driver is going through a spot on track versus how fast cars usually go
    // there, per bucket of SpeedProfileBucketMeters.
    private const double SpeedProfileBucketMeters = 20;
    private const int SpeedProfileSamples = 15;
    private const int SpeedProfileMinSamples = 4;
    // Well below normal for this spot, not just "less than usual".
    private const float NormalSpeedFraction = 0.75f;
    private readonly Dictionary<int, Queue<float>> _trackSpeeds = new();
    // Which bucket each driver's recorded speed above belongs to.
    private readonly Dictionary<int, int> _trackSpeedBucket = new();
    private double _trackSpeedsLength;

    private const double MeatballLookbackSeconds = 10;
    private readonly HashSet<int> _meatballCalled = new();

    // Last battle call per pair of cars, so a single long fight doesn't get narrated over and over.
    private readonly Dictionary<(int, int), DateTime> _battleCooldown = new();
    // When each pair's current run of being close began.
    private readonly Dictionary<(int, int), double> _closeSince = new();
    private const double BattleHoldSeconds = 3;
    // When a pass between two cars took place (telemetry clock).
    private readonly Dictionary<(int Faster, int Slower), double> _tookPlaceAt = new();
    private const double JustPassedSeconds = 30;

    // Per-driver cooldowns for incident and off-track calls.
    private readonly Dictionary<int, DateTime> _incidentCooldown = new();
    private readonly Dictionary<int, DateTime> _offCooldown = new();

    // A driver slowing back to actually *stopping*, on its own.
    private const float StopFastSpeed = 15f;            // comfortably above any in-lap (pit entry, tight corner) speed
    private const double StopFastWithinSeconds = 8;     // how far back from the stop the driver can have last been that fast
    private const double StopMinSeconds = 6;
    private const double StopMoveMeters = 10;           // a little wobble while stationary doesn't reset anything
    // car => (Dist where it stopped, At when it stopped, LastFast, Reported)
    private readonly Dictionary<int, (double Dist, double At, double LastFast, bool Reported)> _stops = new();

    // Last known position of each car, so a DNF can still be reported after it is out.
    private readonly Dictionary<int, int> _lastKnownPos = new();
    private readonly HashSet<int> _beenOut = new();
    // Recent speed readings per driver.
    private readonly Dictionary<int, Queue<(double T, float Speed)>> _speedHistory = new();
    private readonly Dictionary<int, int> _incidents = new();

    // Rolling breadcrumb trail for "what led up to this?" narration, short-lived by TrailSeconds.
    private readonly List<Frame> _frames = new();
    private const double TrailSeconds = 40;
    private const double IncidentLookbackSeconds = 25;
    // A drop in speed about as fast as a firm brake.
    private const float BrakingLossPerSecond = 10f;

    private const double MinMomentScore = 3;

    // Last seen incident per car, for the aftermath heuristic.
    private readonly Dictionary<int, double> _lastIncidentAt = new();

    // Lap at start of current stint, per driver. Reset after pit stop.
    private readonly Dictionary<int, int> _stintStart = new();
    private readonly Dictionary<int, (int Position, int ClassPosition)> _startPos = new();

    private double _lastUpdateAt = double.NaN;
    private int _updatesSent;
    private int _updateLeader = -1;                         // leader, for "so-and-so leads the race"
    private int _updatesSinceLeader;                        // updates since leader changed

    private readonly List<Mishap> _mishaps = new();
    private readonly List<(double T, double Pct, int[] Cars)> _trouble = new();
    private const double SameCornerMeters = 80;
    private readonly List<(double T, int Car, int Points)> _points = new();

    private readonly Dictionary<int, double> _multiCarAt = new();
    private const double MishapWindowSeconds = 10;
    private const double MishapNearMeters = 60;      // this close together is the same corner
    private const double ContactMeters = 25;
    private const double ContactPartnerMeters = 40;
    private const double TouchingMeters = 6;
    private const double TouchingWithinSeconds = 3;
    private const double FightingWithinSeconds = 6;
    private const double DriveBySeconds = 1;
    private readonly Dictionary<(int, int), double> _physicalPass = new();
    // Next grid row to walk, and when the last assignment came through.
    private int _nextGridRow;
    private double _lastGridRowAt = double.NegativeInfinity;
    private bool _paradeCalled;
    private readonly QualifyingTracker _quali;
    private readonly WeatherWatcher _weather;
    private readonly GapTracker _gaps;
    private readonly StorylineTracker _storylines;
    private readonly Dictionary<(int, int), double> _closingAt = new();
    private const double TimeLostWindowSeconds = 25;
    private const double BigCutSeconds = 1.5;
    private const double BigCutWithinSeconds = 5;

    /// <summary>Last snapshot seen, so the next one's changes can be detected.</summary>
    private RaceSnapshot? _prev;

    /// <summary>Session time the race started.</summary>
    private double _raceStartedAt = double.NegativeInfinity;

    /// <summary>The winning car, or -1 while there is none.</summary>
    private int _winner = -1;

    private const double StoppedForGoodSeconds = 90;

    private bool _summaryDone;
    // Every moment worth keeping for the race summary: the event, its lap and where the race stood.
    private readonly List<(RaceEvent Event, int Lap, string Situation)> _moments = new();
    // The loudest few moments get marked as highlights.
    private const int MaxHighlights = 5;
    private const int MaxHighlightsPerLap = 2;
    private const double HighlightGapSeconds = 60;
    private readonly Dictionary<int, double> _finishedAt = new();
    private readonly Dictionary<int, int> _finishLaps = new();
    private readonly Dictionary<int, HashSet<int>> _countedAhead = new();

    private int _leader = -1;
    private int _leaderCandidate = -1;
    private double _leaderCandidateSince;
    // A new leader has to hold the position this long before it counts.
    private const double LeaderHoldSeconds = 4;
    private const double PodiumMaxAgeSeconds = 20;
    // Top three as of the last check, or null before any reading arrived.
    private List<int>? _podium;
    internal const float CloseQualiGap = 0.1005F;

    public RaceEventDetector(RaceState state, RaceEventBus bus, InterestScorer scorer,
        IOptions<DirectorOptions> options, IOptions<LeagueOptions> league, ILogger<RaceEventDetector> logger)
    {
        _state = state; _bus = bus; _scorer = scorer; _options = options; _league = league; _logger = logger;
        _quali = new QualifyingTracker(_state);
        _weather = new WeatherWatcher(_state);
        _gaps = new GapTracker(_state);
        _storylines = new StorylineTracker(_state);
    }

    /// <summary>
    /// Per-race memory only. Cooldowns, speed profiles, the _trouble list, _leaderCandidateSince
    /// and _lastIncidentAt's sibling maps such as _incidents survive a reset.
    /// </summary>
    private void Reset()
    {
        _stops.Clear();
        _lastKnownPos.Clear();
        _speedHistory.Clear();
        _frames.Clear();
        _lastIncidentAt.Clear();
        _meatballCalled.Clear();
        _stintStart.Clear();
        _startPos.Clear();
        _mishaps.Clear();
        _points.Clear();
        _multiCarAt.Clear();
        _physicalPass.Clear();
        _nextGridRow = 0;
        _lastGridRowAt = double.NegativeInfinity;
        _paradeCalled = false;
        _state.GridWalk = null;
        _state.GridRowOnAir = -1;
        _state.GridWalkDone = null;
        _lastUpdateAt = double.NaN;
        _updatesSent = 0;
        _updateLeader = -1;
        _updatesSinceLeader = 0;
        _state.Speeds.Clear();
        _state.StintLaps.Clear();
        _state.Finished.Clear();
        _finishedAt.Clear();
        _finishLaps.Clear();
        _countedAhead.Clear();
        _state.RacePositions.Clear();
        _winner = -1;
        _summaryDone = false;
        _moments.Clear();
        _state.ForgetStory();
        // Emit drops mishaps while ResultsIn is set, so leaving it true would silence the next
        // race's incidents.
        _state.ResultsIn = false;     // so the next race can announce its own result
        _raceStartedAt = double.NegativeInfinity;
        _quali.Reset();
        _weather.Reset();
        _closeSince.Clear();
        _tookPlaceAt.Clear();
        _podium = null;
        _leader = -1;
        _leaderCandidate = -1;
        _gaps.Reset();
        _storylines.Reset();
        _closingAt.Clear();
    }

    /// <summary>
    /// Calls a change in the top three: someone coming from outside into it, or falling out of it.
    /// </summary>
    private void DetectPodiumChange(List<CarState> running, bool alreadyCalled, double t)
    {
        // Assumes running is already in race order; with fewer than three cars the list is short
        // and nothing is called.
        var podium = running.Take(3).Select(c => c.CarIdx).ToList();     // the top three, by race position
        var before = _podium;
        _podium = podium;
        // The reading is stored before the checks, so even a skipped call moves the baseline and
        // the same change is never reported twice.
        if (alreadyCalled || before is null || before.Count < 3 || podium.Count < 3 || before.SequenceEqual(podium)) return;

        var entered = podium.Where(i => !before.Contains(i)).ToList();
        var left = before.Where(i => !podium.Contains(i)).ToList();
        // Only the first entrant and leaver are named; a swap inside the top three, with nobody
        // entering or leaving, takes the generic listing instead.
        var summary = entered.Count > 0 && left.Count > 0
            ? $"{_state.DriverName(entered[0])} moves into the top three in P{podium.IndexOf(entered[0]) + 1}, " +
              $"as {_state.DriverName(left[0])} drops out of it{(running.FirstOrDefault(c => c.CarIdx == left[0])?.OnPitRoad == true ? " (in the pits)" : "")}"
            : "The top three has changed: now " + string.Join(", ", podium.Select((i, n) => $"{_state.DriverName(i)} P{n + 1}"));
        // Cars that dropped out are appended after the new top three, so they count as involved
        // too.
        Emit(new(RaceEventType.LeaderChange, 8, summary, podium[0], -1, t, true, PodiumMaxAgeSeconds, null, [..podium, ..left]));
    }

    private void Emit(RaceEvent e)
    {
        // Once the result is in, mishaps no longer matter.
        if (_state.ResultsIn && InterestScorer.IsMishap(e.Type))
        {
            _logger.LogDebug("[{Type}] {Description} (ignored: the race is over)", e.Type, e.Description);
            return;
        }

        // Nor do mishaps of cars that had all finished by then.
        if (InterestScorer.IsMishap(e.Type)
            && e.Cars.Any()
            && e.Cars.All(i => _finishedAt.TryGetValue(i, out var finishedAt) && e.SessionTime >= finishedAt))
        {
            _logger.LogDebug("[{Type}] {Description} (ignored: after the flag)", e.Type, e.Description);
            return;
        }

        if (e.Interest > 0)
            _logger.LogInformation("[{Type}] {Description} (interest {Interest:0})", e.Type, e.Description, e.Interest);
        else
            _logger.LogInformation("[{Type}] {Description}", e.Type, e.Description);
        // Race age is the lap of the first running car, taken as the leader, or 0 before any
        // snapshot.
        var raceAge = _state.Latest?.Running.FirstOrDefault()?.Lap ?? 0;
        // Only moments of a race still under way, with at least one car involved not yet finished, go into the story.
        var live = !_summaryDone
            && _state.Phase is RacePhase.Racing or RacePhase.PostRace
            && !e.Cars.All(_state.Finished.ContainsKey);
        // Closing events are published but never kept as summary moments.
        if (e.Interest > 0 && live && e.Type != RaceEventType.Closing)
            _moments.Add((e, raceAge, Situation(e)));

        if (live && Memorable(e.Type))
        {
            _state.Remember(new(StoryText(e.Description), raceAge, e.SessionTime, e.Cars.ToList(), e.Priority, InterestScorer.IsMishap(e.Type), e.CreatedAt));
        }

        if (live)
            _storylines.Note(e, raceAge);

        _bus.Publish(e);
    }

    /// <summary>
    /// The kinds of event worth remembering for the race's story.
    /// </summary>
    private static bool Memorable(RaceEventType type) => type switch
    {
        RaceEventType.Overtake or RaceEventType.LeaderChange or RaceEventType.PitIn => true,
        _ => InterestScorer.IsMishap(type),
    };

    // A story keeps the event's own wording, without its "(Nx total)" count or trailing punctuation.
    private static string StoryText(string description)
        => System.Text.RegularExpressions.Regex.Replace(description, @"\s*\(\d+x total\)", "").TrimEnd('!', '.', ' ');

    /// <summary>
    /// "Where the race stood" when an event happened: the leader, how much was left and
    /// where the cars involved were running.
    /// </summary>
    private string Situation(RaceEvent e)
    {
        var snap = _state.Latest;
        if (snap is null) return "";
        var running = snap.Running.ToList();
        if (running.Count == 0) return "";

        var parts = new List<string>();
        var leader = running[0];
        var (lapsToGo, timeLeft) = _state.Remaining(snap);
        // Laps to go take precedence; the time cases apply only when lapsToGo is negative, taken
        // to mean a timed race.
        var raceTime = lapsToGo switch
        {
            0 => "on the final lap",
            1 => "with 1 lap to go",
            > 1 => $"with {lapsToGo} laps to go",
            _ when timeLeft is <= 0 => "after the clock ran out" ,
            _ when timeLeft.HasValue && _state.TimeLeftWorthMentioning(snap) is { } seconds => $"with about {Math.Max(1, (int)Math.Round(seconds / 60))} minutes left",
            _ => "",
        };
        // The leader is named when the event concerns the lead or a car in P2 or P3, unless the
        // leader is one of the cars involved.
        if ((e.Type == RaceEventType.LeaderChange || e.Cars.Take(3).Any(idx =>
            running.FirstOrDefault(c => c.CarIdx == idx) is { Position: > 1 and <= 3 })) && !e.Cars.Contains(leader.CarIdx))
        {
            parts.Add(_state.DriverName(leader.CarIdx) + " was leading" + (raceTime.Length > 0 ? " " + raceTime : ""));
        }
        else if (raceTime.Length > 0)
        {
            parts.Add("it was " + raceTime);
        }
        // At most three cars are described, matching the three checked above.
        foreach (var idx in e.Cars.Take(3))
        {
            var car = running.FirstOrDefault(c => c.CarIdx == idx);
            if (car is null) continue;
            var i = running.IndexOf(car);
            var desc = $"{_state.DriverName(idx)} was running P{car.Position}";
            var ahead = i > 0 ? running[i - 1] : null;
            var behind = i + 1 < running.Count ? running[i + 1] : null;
            // A neighbour is mentioned only within 1.2 s and on the same lap, because GapToLeader
            // differences across a lap are not a gap on track; the car ahead wins over the one
            // behind.
            if (ahead is not null && car.GapToLeader - ahead.GapToLeader is var a && a >= 0 && a < 1.2f && ahead.LapCompleted == car.LapCompleted)
                desc += $", {car.GapToLeader - ahead.GapToLeader:0.0}s behind {_state.DriverName(ahead.CarIdx)}";
            else if (behind is not null && behind.GapToLeader - car.GapToLeader is var b && b >= 0 && b < 1.2f && behind.LapCompleted == car.LapCompleted)
                desc += $", with {_state.DriverName(behind.CarIdx)} {behind.GapToLeader - car.GapToLeader:0.0}s behind";
            if (car.OnPitRoad)
                desc += " (on pit road)";
            parts.Add(desc);
        }
        return string.Join("; ", parts);
    }

    private string Pos(int carIdx, string format = " running P{0}") =>
        _lastKnownPos.GetValueOrDefault(carIdx) is > 0 and var p ? string.Format(format, p) : "";

}
