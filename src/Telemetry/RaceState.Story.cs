/*
 * RaceState holds the latest telemetry snapshot and the session details, shared across threads.
 * From them it works out race facts: the phase, the remaining distance, the classified order, gaps
 * in seconds and metres, and which cars are near the camera. Publish stores a snapshot in Latest
 * and then raises SnapshotUpdated. Most readers copy Latest into a local first, so one call works
 * from a single snapshot. A capped, lock-guarded list of story notes merges repeated mishaps, a
 * short queue keeps recent lines, and Summarize writes the standings out as text.
 */
namespace evneRix.Telemetry;

using System.Collections.Concurrent;
using System.Text;
using System.Threading;

public sealed partial class RaceState
{
    public volatile RaceSnapshot Latest;
    public volatile GridWalk GridWalk;
    public volatile Task GridWalkDone;
    public volatile QualiSessionStatus QualiSession;
    public volatile bool ReplaySeeking;
    public volatile bool InstantReplay;
    public volatile ReplayResumePoint ReplayResume;
    public volatile bool ResultsIn;
    public volatile int GridRowOnAir = -1;
    public volatile string WeatherTrend = "";
    public volatile IReadOnlyDictionary<int, GapTrend> Gaps = new Dictionary<int, GapTrend>();
    public volatile IReadOnlyList<Storyline> Storylines = [];
    public volatile IReadOnlyDictionary<int, string> RaceSoFar = new Dictionary<int, string>();

    /// <summary>
    /// The story list never holds more than this; the oldest note is dropped first.
    /// </summary>
    private const int MaxStoryNotes = 500;
    /// <summary>
    /// Two mishap notes at most this many session seconds apart that share a car count as one
    /// mishap.
    /// </summary>
    private const double SameMishapSeconds = 20;
    private readonly List<StoryNote> _story = [];
    private readonly Lock _storyLock = new();

    public int TrackId { get; set; }
    public double TrackLengthMeters { get; set; }
    public bool IsConnected { get; set; }
    public bool IsReplay => SimMode.Equals("replay", StringComparison.OrdinalIgnoreCase);
    public int SubSessionId { get; set; }

    public IReadOnlyDictionary<int, DriverInfo> Drivers { get; set; } = new Dictionary<int, DriverInfo>();
    public IReadOnlyList<CameraGroup> CameraGroups { get; set; } = [];
    public string TrackName { get; set; } = "";
    public string TrackConfig { get; set; } = "";
    public string TrackCity { get; set; } = "";
    public string TrackCountry { get; set; } = "";
    public string SessionType { get; set; } = "";
    public string SessionName { get; set; } = "";
    public int FocusCarIdx { get; set; } = -1;
    public string SimMode { get; set; } = "";
    public IReadOnlyList<SessionDef> Sessions { get; set; } = [];
    public int PaceCarIdx { get; set; } = -1;
    public IReadOnlyList<GridSlot> Grid { get; set; } = [];
    public string RubberState { get; set; } = "";
    public string QualifyScoring { get; set; } = "";
    public ConcurrentDictionary<int, QualiCarStatus> Quali { get; } = new();
    public ConcurrentDictionary<int, float> Speeds { get; } = new();
    public ConcurrentDictionary<int, int> Finished { get; } = new();
    public ConcurrentDictionary<int, int> RacePositions { get; } = new();
    public ConcurrentDictionary<int, int> StintLaps { get; } = new();

    public event Action<RaceSnapshot> SnapshotUpdated;

    /// <summary>
    /// Null when no session definition matches the snapshot's SessionNum.
    /// </summary>
    public SessionDef SessionOf(RaceSnapshot s) => Sessions.FirstOrDefault(x => x.SessionNum == s.SessionNum);

    /// <summary>
    /// A positive scheduled lap count wins; otherwise the most laps any car has completed is used,
    /// and null when no car has completed one. DefaultIfEmpty keeps Max from throwing on an empty
    /// field.
    /// </summary>
    public int? RaceDistance(RaceSnapshot s)
    {
        if (SessionOf(s)?.Laps is int laps && laps > 0) return laps;
        var most = s.Cars.Select(c => c.LapCompleted).DefaultIfEmpty(0).Max();
        return most > 0 ? most : null;
    }

    /// <summary>
    /// Only timed races qualify: any lap count from Remaining gives null. A time of zero or less is
    /// returned as it is; otherwise only the last quarter counts, so with 3600 s scheduled, 800 s
    /// left returns 800 and 1000 s returns null.
    /// </summary>
    public double? TimeLeftWorthMentioning(RaceSnapshot s)
    {
        var (laps, time) = Remaining(s);
        if (laps is not null || time is not double left) return null;
        if (left <= 0) return left;
        return SessionOf(s)?.TimeSeconds is double total && total > 0 && left <= total / 4 ? left : null;
    }

    public bool IsQualifying => SessionType.Contains("qual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A car still racing is not in Finished, has a position from the snapshot or RacePositions,
    /// and has a surface of 0 or above. Cars on pit road whose recorded speed is under 1 are left
    /// out, and a missing speed reads as 0. The result is sorted by classified position.
    /// </summary>
    public List<CarState> YetToFinish(RaceSnapshot snap) =>
        snap.Cars.Where(c => !Finished.ContainsKey(c.CarIdx)
                             && (c.Position > 0 || RacePositions.ContainsKey(c.CarIdx))
                             && c.TrackSurface >= 0
                             && (!c.OnPitRoad || !(Speeds.GetValueOrDefault(c.CarIdx) < 1f)))
            .OrderBy(ClassifiedPosition)
            .ToList();

    /// <summary>
    /// A positive RacePositions entry overrides the snapshot position; a car with neither sorts
    /// last through int.MaxValue.
    /// </summary>
    public int ClassifiedPosition(CarState c)
    {
        if (RacePositions.TryGetValue(c.CarIdx, out var pos) && pos > 0) return pos;
        return c.Position > 0 ? c.Position : int.MaxValue;
    }

    public double SlowestLapSeconds
    {
        get
        {
            // Times of 5 s or less are ignored; best laps of 90 s and 100 s give 130 s. Without
            // them the largest non-pace-car estimate is used, then 120 s.
            List<double> best = Latest?.Cars.Select(c => (double)c.BestLapTime).Where(t => t > 5).ToList() ?? [];
            if (best.Count > 0) return best.Max() * 1.3;
            var estimates = Drivers.Values.Where(d => !d.IsPaceCar && d.EstLapTime > 5f).Select(d => (double)d.EstLapTime).ToList();
            return estimates.Count > 0 ? estimates.Max() : 120;
        }
    }

    /// <summary>
    /// The tracked gap is used only when it was measured to this same car ahead. A car behind the
    /// leader with a gap of zero or less has no usable time and reads as infinitely far back;
    /// otherwise the two gaps to the leader are subtracted.
    /// </summary>
    public double Interval(CarState ahead, CarState behind)
    {
        if (Gaps.TryGetValue(behind.CarIdx, out var trend) && trend.AheadIdx == ahead.CarIdx) return trend.Gap;
        if (behind.GapToLeader <= 0f && behind.Position > 1) return double.PositiveInfinity;
        return behind.GapToLeader - ahead.GapToLeader;
    }

    public bool IsRaceSession => SessionType.Contains("race", StringComparison.OrdinalIgnoreCase);

    public RacePhase Phase
    {
        get
        {
            var snap = Latest;
            return snap is null ? RacePhase.Other : PhaseOf(snap);
        }
    }

    /// <summary>
    /// Outside race sessions the phase is always Other. A Racing state with the checkered bit set,
    /// or any state after Racing, is PostRace.
    /// </summary>
    public RacePhase PhaseOf(RaceSnapshot s)
    {
        if (!IsRaceSession) return RacePhase.Other;
        return s.SessionState switch
        {
            < SessionState.Racing => RacePhase.PreRace,
            SessionState.Racing when (s.SessionFlags & FlagBits.Checkered) == 0u => RacePhase.Racing,
            _ => RacePhase.PostRace,
        };
    }

    public bool Paused => IsConnected && !ReplaySeeking && Latest is { Paused: true };

    /// <summary>
    /// An instant replay always counts as the past. A resume point holds only while the session is
    /// the same, the view time is earlier than the resume time and its Until deadline has not
    /// passed. Once any of these fails, the point is cleared, so later calls return false at once.
    /// </summary>
    public bool InPast(RaceSnapshot snap)
    {
        if (InstantReplay) return true;
        var resume = ReplayResume;
        if (resume is null) return false;
        if (snap.SessionNum == resume.SessionNum && snap.ViewTime < resume.SessionTime && DateTime.UtcNow < resume.Until) return true;
        ReplayResume = null;
        return false;
    }

    public int OnCameraCarIdx
    {
        get
        {
            var snap = Latest;
            // With no snapshot, or a negative camera car, this falls back to FocusCarIdx.
            return snap is null || snap.CamCarIdx < 0 ? FocusCarIdx : snap.CamCarIdx;
        }
    }

    public HashSet<int> OnScreenCars(double rangeMeters)
    {
        var onScreen = new HashSet<int>();
        var snap = Latest;
        var cam = OnCameraCarIdx;
        if (snap is null || cam < 0) return onScreen;
        onScreen.Add(cam);
        var camCar = snap.Cars.FirstOrDefault(c => c.CarIdx == cam);
        if (camCar is null) return onScreen;
        // The window is a fraction of a lap: 100 m on a 5000 m track gives 0.02. An unknown length
        // uses 0.04.
        var window = TrackLengthMeters > 0 ? rangeMeters / TrackLengthMeters : 0.04;
        foreach (var car in snap.Cars)
        {
            if (car.CarIdx == cam || car.TrackSurface < 0) continue;
            var delta = car.LapDistPct - camCar.LapDistPct;
            // This wraps across the start line. A car at 0.98 with the camera at 0.01 gives 0.97,
            // which becomes -0.03, just behind.
            if (delta > 0.5) delta--;
            if (delta < -0.5) delta++;
            if (Math.Abs(delta) <= window) onScreen.Add(car.CarIdx);
        }
        return onScreen;
    }

    public double? MetersBetween(CarState ahead, CarState behind)
    {
        // Null when the track length is unknown or either lap distance is negative.
        if (TrackLengthMeters <= 0 || ahead.LapDistPct < 0f || behind.LapDistPct < 0f) return null;
        var delta = ahead.LapDistPct - behind.LapDistPct;
        // The same wrap measures the shorter way round, so 0.10 and 0.95 on a 4000 m track give
        // 0.15 × 4000 = 600 m, whichever car is passed as ahead.
        if (delta > 0.5) delta--;
        if (delta < -0.5) delta++;
        return Math.Abs(delta) * TrackLengthMeters;
    }

    public string Closeness(CarState ahead, CarState behind)
    {
        // Empty when MetersBetween cannot work out a distance; 15 m reads "about 15m, close, not
        // yet on the tail".
        if (MetersBetween(ahead, behind) is not double meters) return "";
        var how = meters switch
        {
            < 10 => "right on the tail",
            < 20 => "close, not yet on the tail",
            < 50 => "a few car lengths back, not on the tail",
            _ => "a clear gap",
        };
        return $"about {meters:0}m, {how}";
    }

    public void Publish(RaceSnapshot snapshot)
    {
        // Latest is set before the event fires, so handlers that read Latest see the new snapshot.
        Latest = snapshot;
        SnapshotUpdated?.Invoke(snapshot);
    }

    public IReadOnlyList<StoryNote> Story
    {
        get
        {
            // A copy taken under the lock lets callers enumerate while Remember changes the list.
            lock (_storyLock) return _story.ToArray();
        }
    }

    public void Remember(StoryNote note)
    {
        lock (_storyLock)
        {
            // The same mishap reported twice close together: merge it into one note.
            var i = note.Mishap ? _story.FindLastIndex(n => n.Mishap && Math.Abs(n.SessionTime - note.SessionTime) <= SameMishapSeconds &&
                                                            n.Cars.Intersect(note.Cars).Any()) : -1;
            if (i >= 0)
            {
                var existing = _story[i];
                // The stored note is replaced only when the new one names more cars, or as many
                // cars with more weight. The replacement carries the union of both car lists;
                // otherwise the new note is dropped.
                if ((note.Cars.Count, note.Weight).CompareTo((existing.Cars.Count, existing.Weight)) > 0)
                    _story[i] = note with { Cars = note.Cars.Union(existing.Cars).ToList(), At = existing.At };
                // Keep the earlier time either way, so the merged note is not taken for a new one.
                return;
            }
            _story.Add(note);
            // The note past the 500 cap pushes out the oldest note.
            if (_story.Count > MaxStoryNotes) _story.RemoveAt(0);
        }
    }

    /// <summary>A different race: nothing said about the old one means anything any more, and nothing already
    /// discussed may be repeated about the new one.</summary>
    public void ForgetStory() { lock (_storyLock) _story.Clear(); }

    private readonly ConcurrentQueue<string> _recentLines = new();

    public void AddLine(string line)
    {
        _recentLines.Enqueue(line);
        // This trims to the eight newest lines; TryDequeue stops the loop if another thread has
        // already emptied the queue.
        while (_recentLines.Count > 8 && _recentLines.TryDequeue(out _)) { }
    }

    public IEnumerable<string> RecentLines => _recentLines.ToArray();

    /// <summary>The standings at a glance, written out as a short briefing.</summary>
    public string Summarize(int top = 10)
    {
        var snap = Latest;
        if (snap is null) return "No data yet.";
        var sb = new StringBuilder();
        // Values above 30000 are printed as unknown.
        sb.AppendLine($"Track: {TrackName}. Session: {SessionType}. Laps remaining: {(snap.LapsRemaining > 30000 ? "unknown" : snap.LapsRemaining)}.");
        foreach (var c in snap.Running.Take(top))
        {
            var d = Drivers.GetValueOrDefault(c.CarIdx);
            sb.AppendLine($"P{c.Position} #{d?.CarNumber} {d?.Name} ({d?.CarClass}) gap {c.GapToLeader:0.0}s{(c.OnPitRoad ? " [PIT]" : "")}");
        }
        // The pattern captures the camera car and skips the line when it is negative.
        if (OnCameraCarIdx is var cam and >= 0) sb.AppendLine($"On camera: {DriverName(cam)}");
        return sb.ToString();
    }

    /// <summary>
    /// Cars without driver info are named by their index, such as "car 7".
    /// </summary>
    public string DriverName(int carIdx) => Drivers.TryGetValue(carIdx, out var d) ? d.Name : $"car {carIdx}";
}
