using System.Collections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using evneRix.Config;
using evneRix.Director;
using evneRix.Events;

namespace evneRix.Dashboard;

/// <summary>A forced story shot: the car (and optional other car), onboard or not,
/// why, and until when.</summary>
public sealed record StoryShot(int CarIdx, int OtherCarIdx, bool Onboard, string Reason, DateTime Until);

/// <summary>
/// Live broadcast status the dashboard renders. The conductor (host) owns the state
/// and pushes it over SignalR; this hub tells it what to speak, and the operator's
/// pin choice comes back.
/// </summary>
public sealed class BroadcastStatus
{
    /// <summary>
    /// The camera's presentation for the current moment — which car/group, why it
    /// was chosen, and since when.
    /// </summary>
    public ShotInfo? CurrentShot { get; private set; }

    /// <summary>Set by the story layer: forces one post-incident shot immediately.</summary>
    public volatile StoryShot? StoryShot;

    /// <summary>
    /// Replaces the whole shot record and stamps it with UtcNow, so readers see either the old shot
    /// or the new one in full.
    /// </summary>
    public void SetShot(int carIdx, string group, string reason, string source) =>
        CurrentShot = new ShotInfo(carIdx, group, reason, source, DateTime.UtcNow);

    private readonly Lock _lock = new();
    private readonly Queue<CommentaryLine> _lines = new();

    /// <summary>Shot candidates this tick, for the DECISIONS panel.</summary>
    public IReadOnlyList<ShotCandidate> Candidates { get; set; } = [];
    /// <summary>The camera car is pinned out of rotation. -1 while the
    /// director drives.</summary>
    public volatile int PinnedCarIdx = -1;
    /// <summary>The booth's switchable TTS engines, most capable first (empty in
    /// preview or with none configured) — the dashboard offers exactly these.</summary>
    public IReadOnlyList<VoiceEngine> VoiceEnginesAvailable { get; set; } = [];
    /// <summary>Live override of which engine speaks (null = the configured
    /// primary), changed at the desk's voice dropdown — no restart.</summary>
    public VoiceEngine? VoiceEngine
    {
        // A nullable enum cannot be volatile, so the choice is stored as an int with -1 meaning
        // null. The enum's values must be non-negative, or they would read back as null.
        get => _voiceEngine < 0 ? null : (VoiceEngine) _voiceEngine;
        set => _voiceEngine = value is { } engine ? (int) engine : -1;
    }
    private volatile int _voiceEngine = -1;

    /// <summary>The replay host re-anchors the window near this replay frame
    /// (half a minute before an incident) so the camera shows the live call; null
    /// leaves playback uninterrupted.</summary>
    public string? ReplayHold { get; set; }
    /// <summary>The replay queue, current clip first — shown in the readout, like
    /// DECISIONS.</summary>
    public IReadOnlyList<ReplayQueueInfo> ReplayQueue { get; set; } = [];
    /// <summary>The line on the air right now, if any.</summary>
    public CommentaryLine? Speaking { get; set; }

    /// <summary>Operator overlay toggle: the on-air director debug boxes are shown
    /// while this is on; the dashboard is always unobscured. Default on.</summary>
    public volatile bool OverlayDebug = true;

    /// <summary>Cars drafting with the current shot car.</summary>
    public IReadOnlyList<int> Drafting { get; set; } = [];
    /// <summary>On-track cars awaiting their finish line call.</summary>
    public IReadOnlyList<int> FinishersToCall { get; set; } = [];

    public void AddLine(CommentaryLine line)
    {
        lock (_lock)
        {
            _lines.Enqueue(line);
            while (_lines.Count > 30) _lines.Dequeue();
        }
    }

    public IReadOnlyList<CommentaryLine> Lines
    {
        // Returns a copy taken under the lock, so callers can enumerate it while AddLine keeps
        // running on other threads.
        get { lock (_lock) return _lines.ToArray(); }
    }

    /// <summary>The latest RaceUpdate (headline, snippet) and when it was sent.</summary>
    public (RaceUpdateInfo Info, DateTime At)? RaceUpdate { get; set; }
}

/// <summary>
/// Operator → conductor commands. Push updates (state) flow the other way, so the
/// SignalR client owns this contract and the receiving service implements it.
/// </summary>
public sealed class DashboardHub(
    BroadcastStatus status, evneRix.Telemetry.RaceState state,
    TrackMapService trackMaps, evneRix.Telemetry.ReplayController replay,
    ILogger<DashboardHub> logger)
    : Hub
{
    public void PinCar(int carIdx)
    {
        // An index with no driver entry is ignored, so the pin only ever names a car the race
        // state knows.
        if (!state.Drivers.ContainsKey(carIdx)) return;
        status.PinnedCarIdx = carIdx;
        logger.LogInformation("Operator pinned camera to {Driver}", state.DriverName(carIdx));
    }

    public void Unpin()
    {
        // -1 is the "not pinned" value that PinnedCarIdx also starts with, and it hands the camera
        // back to the director.
        status.PinnedCarIdx = -1;
        logger.LogInformation("Operator released camera to the director");
    }

    public void SetOverlayDebug(bool on)
    {
        status.OverlayDebug = on;
        logger.LogInformation("Overlay director debug {State}", on ? "on" : "off");
    }

    /// <summary>Switch which engine speaks, live. Only an available engine takes —
    /// anything else is ignored, so a stale client can't break the booth.</summary>
    public void SetVoiceEngine(string engine)
    {
        // Text that fails to parse, or an engine not in VoiceEnginesAvailable, leaves the current
        // choice unchanged. When the list is empty, every request is ignored.
        if (!Enum.TryParse<VoiceEngine>(engine, ignoreCase: true, out var choice)
            || !status.VoiceEnginesAvailable.Contains(choice)) return;
        status.VoiceEngine = choice;
        logger.LogInformation("Operator switched the booth to {Engine} voices", choice);
    }

    /// <summary>Drop the remembered map after a mistake, and let a
    /// reconnect lay the track again.</summary>
    public void ResetTrackMap() => trackMaps.Reset();

    /// <summary>Jump the replay to the start of the live race (just after the
    /// pace laps), in case the host drifted to an old incident.</summary>
    public void JumpToRaceStart() => replay.JumpToRaceStart();
}

/// <summary>Pushes dashboard view snapshots to dashboards every 200ms.</summary>
public sealed class DashboardBroadcaster(
    IHubContext<DashboardHub> hub,
    DashboardViewBuilder builder,
    evneRix.Telemetry.ReplayController replay,
    ILogger<DashboardBroadcaster> logger)
    : BackgroundService
{
    /// <summary>One pending "push now" at a time — a held nudge while a push is in
    /// flight just means the next push is immediate.</summary>
    private readonly SemaphoreSlim _pushNow = new(initialCount: 0, maxCount: 1);

    private void SendNow()
    {
        // The semaphore's max count is 1, so a second nudge before the loop takes the first throws
        // SemaphoreFullException. Swallowing it folds both nudges into one immediate push.
        try { _pushNow.Release(); } catch (SemaphoreFullException) { /* one already queued */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A camera transition is the one change the director broadcasts over:
        // push it now, not at the next 200ms tick.
        replay.TransitionChanged += SendNow;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // WaitAsync ends either when SendNow releases the semaphore or after 200ms, and a
                // push follows either way. A transition therefore goes out at once, and otherwise
                // pushes run about five times a second. Its true/false result does not matter
                // here.
                await _pushNow.WaitAsync(TimeSpan.FromMilliseconds(200), stoppingToken);
                await BroadcastAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { replay.TransitionChanged -= SendNow; }
    }

    private async Task BroadcastAsync(CancellationToken stoppingToken)
    {
        // A failed send is logged at Debug and the loop carries on, so one bad push never ends the
        // broadcaster. Only cancellation from stopping is rethrown, which ends ExecuteAsync.
        try { await hub.Clients.All.SendAsync("state", builder.Build(), stoppingToken); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
        catch (Exception ex) { logger.LogDebug(ex, "Dashboard broadcast failed"); }
    }
}
