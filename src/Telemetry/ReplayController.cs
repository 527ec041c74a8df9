using IRSDKSharper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Speech;

namespace evneRix.Telemetry;

/// <summary>
/// Drives iRacing's replay from the dashboard: cuts back to just before the
/// race start and rolls it, and hands the picture back from instant replays.
/// </summary>
public sealed class ReplayController(IRacingService iracing, RaceState state,
    SpeechService speech, BroadcastStatus status, IOptions<LeagueOptions> league,
    ILogger<ReplayController> logger)
{
    // SessionState 4 = Racing (green); see RaceState.
    private const int SessionStateRacing = SessionState.Racing;
    // Replay speed factor while fast-forwarding to the green flag.
    private const int FastForwardSpeed = 16;

    /// <summary>Session time of the green flag per subsession and session,
    /// so a repeated jump skips the search.</summary>
    private readonly Dictionary<(int SubSessionId, int SessionNum), double> _greenTimes = [];
    /// <summary>
    /// The value is 1 while a jump or return is in progress and 0 otherwise. It is read and written
    /// only through Volatile or Interlocked.
    /// </summary>
    private int _busy;
    private (string Text, DateTime SetAt)? _status;

    // How long to wait for the replay to reach the resume point before
    // reporting back.
    private const int LiveHoldMs = 200;

    private string? _transition;
    private (int SessionNum, double ViewTime, DateTime At)? _resume;

    private static readonly TimeSpan WipeIn = TimeSpan.FromMilliseconds(260);

    public bool Busy => Volatile.Read(ref _busy) == 1;

    /// <summary>Fired when the handoff caption changes.</summary>
    public event Action? TransitionChanged;

    /// <summary>The handoff caption while cutting back from a replay; null
    /// otherwise.</summary>
    public string? Transition
    {
        get => _transition;
        private set
        {
            // An unchanged caption raises no event.
            if (_transition == value)
                return;
            _transition = value;
            TransitionChanged?.Invoke();
        }
    }

    /// <summary>Caption of the current instant replay; cleared when it ends.</summary>
    public string? Caption { get; set; }

    /// <summary>Title of the current instant replay; cleared when it ends.</summary>
    public string? Title { get; set; }

    /// <summary>Lap text of the current instant replay; cleared when it ends.</summary>
    public string? Lap { get; set; }

    /// <summary>0.5 while watching at half speed, 1 at normal speed; null
    /// when not in an instant replay.</summary>
    public double? Speed { get; private set; }

    /// <summary>Runs the instant replay at half speed, or back at normal
    /// speed, unless it already runs at that speed.</summary>
    public void SetSlowMotion(bool slow)
    {
        // This does nothing outside an instant replay, when disconnected, or when already at the
        // requested speed, so iRacing isn't sent a redundant command.
        if (_resume is null
            || !state.IsConnected
            || Speed == (slow ? 0.5 : 1))
        {
            return;
        }
        iracing.Sdk.ReplaySetPlaySpeed(1, slow);
        Speed = slow ? 0.5 : 1;
    }

    /// <summary>What the operator sees while a jump or replay is pending.
    /// Stays up for a few seconds once it settles, then clears, so a
    /// finished replay isn't confused with the next one being built.</summary>
    public string? Status => Busy || (_status is { } s
        && (DateTime.UtcNow - s.SetAt).TotalSeconds < 8)
        ? _status?.Text : null;

    private void SetStatus(string text)
    {
        _status = (text, DateTime.UtcNow);
        logger.LogInformation("Replay: {Status}", text);
    }

    /// <summary>Finds the replay's main race and rolls it from just before
    /// the green flag — in the background, so the caller isn't held up.</summary>
    public void JumpToRaceStart()
    {
        if (!state.IsConnected)
        {
            SetStatus("iRacing is not connected");
            return;
        }
        // Only one jump runs at a time. A second call while busy returns without any status, and
        // the flag is cleared in the task's finally block.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await JumpToRaceStartAsync();
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Replay jump failed");
                SetStatus("Replay jump failed");
            }
            finally
            {
                // Runs on success, failure and early return alike, so a missing race or an unfound
                // green flag never leaves seeking or busy set.
                state.ReplaySeeking = false;
                Volatile.Write(ref _busy, 0);
            }
        });
    }

    /// <summary>
    /// Lands on the green flag minus the league's replay lead-in and starts
    /// rolling.
    /// </summary>
    private async Task JumpToRaceStartAsync()
    {
        // With no snapshot, -1 matches no session, so the last race session is used.
        var current = state.Latest?.SessionNum ?? -1;
        var races = state.Sessions
            .Where(s => s.SessionType.Contains("Race", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The race being watched is preferred, otherwise the last race listed.
        var race = races.FirstOrDefault(s => s.SessionNum == current) ?? races.LastOrDefault();
        if (race == null)
        {
            SetStatus("No race session found");
            return;
        }
        var sessionNum = race.SessionNum;
        var sdk = iracing.Sdk;

        state.ReplaySeeking = true;
        speech.Silence();

        // The cache is keyed by subsession and session, so a different event or race session
        // searches again.
        var key = (state.SubSessionId, sessionNum);
        if (!_greenTimes.TryGetValue(key, out var greenTime))
        {
            // Jump to the start of the race session and read the session
            // state there.
            SetStatus("Searching for the green flag…");
            sdk.ReplaySearchSessionTime(sessionNum, 0);
            // This yields null if the replay hasn't landed in the session's first 120 s within 5
            // s. That null later stops the green time from being cached.
            var atStart = await WaitForAsync(
                s => s.SessionNum == sessionNum && s.SessionTime < 120, TimeSpan.FromSeconds(5));

            // Let the snapshot settle before deciding.
            await Task.Delay(750);

            // Already racing at the start: that is the green flag. Otherwise
            // fast-forward until the session reaches Racing.
            if (state.Latest is { SessionState: >= SessionStateRacing } snap
                && snap.SessionNum == sessionNum)
            {
                greenTime = snap.SessionTime;
            }
            else
            {
                // The replay is played at 16× until Racing is seen. The 5 minute wait covers about
                // 80 minutes of session time at that speed.
                sdk.ReplaySetPlaySpeed(FastForwardSpeed, false);
                var found = await WaitForAsync(
                    s => s.SessionNum == sessionNum && s.SessionState >= SessionStateRacing,
                    TimeSpan.FromMinutes(5));
                // The replay is paused whether or not the green flag was found.
                sdk.ReplaySetPlaySpeed(0, false);
                if (found == null)
                {
                    SetStatus("Couldn't find the green flag");
                    return;
                }
                greenTime = found.SessionTime;
            }

            // Only cache the time if the jump to the session start took.
            if (atStart != null)
            {
                _greenTimes[key] = greenTime;
            }
        }

        // The target is the green flag minus the lead-in, never below 0. For example, green at 90
        // s with a 10 s lead-in gives 80 s, which is 80,000 ms. A 120 s lead-in gives 0.
        var target = Math.Max(0.0, greenTime - league.Value.ReplayLeadInSeconds);
        sdk.ReplaySearchSessionTime(sessionNum, (int)(target * 1000));
        await Task.Delay(500);

        sdk.ReplaySetPlaySpeed(1, false);
        // This counts as arrived once within 5 s of the target. A timeout here is not treated as
        // failure.
        await WaitForAsync(s => s.SessionNum == sessionNum
                                && Math.Abs(s.SessionTime - target) < 5,
            TimeSpan.FromSeconds(5));
        await Task.Delay(500);
        SetStatus("Rolling from the race start");
    }

    /// <summary>
    /// Cuts to an instant replay of <paramref name="carIdx"/>'s moment at session time
    /// <paramref name="at"/>: marks where to resume, wipes in, points the camera at the car and rolls
    /// the sim's replay from the league's lead-in (plus <paramref name="extraLead"/>) before it, with
    /// the caption up. Busy until <see cref="EndIncidentReplayAsync"/>; false when it can't start.
    /// </summary>
    public async Task<bool> StartIncidentReplayAsync(int carIdx, double at, double extraLead,
        string caption, string title, string? lap)
    {
        if (!state.IsConnected || state.Latest is not { } snap || Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return false;
        }
        try
        {
            _resume = (snap.SessionNum, snap.ViewTime, DateTime.UtcNow);
            (Caption, Title, Lap, Speed) = (caption, title, lap, 1);
            Transition = "replay";
            await Task.Delay(WipeIn);
            // Set before the search, so the past on screen is never taken for live.
            state.InstantReplay = true;
            var sdk = iracing.Sdk;
            if (state.Drivers.TryGetValue(carIdx, out var driver))
            {
                sdk.CamSwitchNum(driver.CarNumberRaw, 0);
            }
            var from = Math.Max(0.0, at - league.Value.ReplayLeadInSeconds - extraLead);
            sdk.ReplaySearchSessionTime(snap.SessionNum, (int)(from * 1000));
            sdk.ReplaySetPlaySpeed(1, false);
            if (await WaitForAsync(s => Math.Abs(s.ViewTime - from) < 5, TimeSpan.FromSeconds(5)) is null)
                throw new TimeoutException("the replay never reached the clip");
            SetStatus($"Instant replay: {title}");
            return true;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Instant replay failed");
            await EndIncidentReplayAsync();
            return false;
        }
        finally
        {
            Transition = null;
        }
    }

    /// <summary>
    /// Hands the picture back from an instant replay: to the point the
    /// replay left, moved on by the time spent away, when watching a replay,
    /// otherwise to the live end. Always clears the instant-replay state.
    /// </summary>
    public async Task EndIncidentReplayAsync()
    {
        try
        {
            if (_resume is not { } back || !state.IsConnected)
            {
                return;
            }
            Transition = "live";
            await Task.Delay(WipeIn);

            var sdk = iracing.Sdk;
            // The resume point moves on by the wall time spent in the replay. For example, leaving
            // at 1200 s and returning 45 s later searches to 1245 s, which is 1,245,000 ms.
            var now = back.ViewTime + (DateTime.UtcNow - back.At).TotalSeconds;
            if (state.IsReplay)
            {
                sdk.ReplaySearchSessionTime(back.SessionNum,
                    (int)(now * 1000));
            }
            else
            {
                sdk.ReplaySearch(IRacingSdkEnum.RpySrchMode.ToEnd);
            }
            sdk.ReplaySetPlaySpeed(1, false);
            // The resume point is set 3 s before the target and lasts 20 s. The short wait below
            // checks against the same 3 s margin.
            state.ReplayResume = new ReplayResumePoint(back.SessionNum, now - 3,
                DateTime.UtcNow.AddSeconds(20));
            // This wait is capped at 200 ms, so the status reports back promptly even if the
            // replay hasn't caught up yet.
            await WaitForAsync(s => s.ViewTime >= now - 3,
                TimeSpan.FromMilliseconds(LiveHoldMs));

            SetStatus(state.IsReplay ? "Back to the race" : "Back to live");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Returning from instant replay failed");
        }
        finally
        {
            // The cleanup runs even when there was nothing to resume or iRacing was disconnected,
            // so the instant-replay fields, busy flag and caption are always reset.
            _resume = null;
            Caption = null;
            Title = null;
            Lap = null;
            Speed = null;
            state.InstantReplay = false;
            Transition = null;
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// This polls every 50 ms. It returns the first matching snapshot, or null on timeout or
    /// disconnect.
    /// </summary>
    private async Task<RaceSnapshot?> WaitForAsync(Func<RaceSnapshot, bool> condition, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            var snap = state.Latest;
            if (snap != null && condition(snap))
            {
                return snap;
            }
            if (!state.IsConnected)
            {
                return null;
            }
            await Task.Delay(50);
        }
        return null;
    }
}
