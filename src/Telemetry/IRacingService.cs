using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IRSDKSharper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace evneRix.Telemetry;

/// <summary>
/// Connects to iRacing via the irsdk shared memory bridge, decodes telemetry at
/// ~10 Hz and publishes it into <see cref="RaceState"/>. Runs as a hosted
/// service; tolerates iRacing being closed / not installed (retries on its own).
/// </summary>
public sealed class IRacingService : IHostedService
{
    /// <summary>Disconnects wait this long before treating them as the sim quitting, so iRacing crashing and restarting doesn't exit the app.</summary>
    static readonly TimeSpan ExitGrace = TimeSpan.FromSeconds(3);

    const int MaxCars = 64;

    // iRacing session state while the green flag is out.
    const int RacingState = SessionState.Racing;

    readonly IRacingSdk _sdk;

    // Reusable per-frame buffers (avoid allocation at 10 Hz).
    readonly int[] _position = new int[MaxCars];
    readonly int[] _lap = new int[MaxCars];
    readonly int[] _lapCompleted = new int[MaxCars];
    readonly float[] _lapDist = new float[MaxCars];
    readonly bool[] _onPit = new bool[MaxCars];
    readonly float[] _f2Time = new float[MaxCars];
    readonly int[] _surface = new int[MaxCars];
    readonly int[] _classPosition = new int[MaxCars];
    readonly float[] _lastLap = new float[MaxCars];
    readonly float[] _bestLap = new float[MaxCars];
    readonly float[] _estTime = new float[MaxCars];
    readonly uint[] _carFlags = new uint[MaxCars];

    readonly int[] _laps = new int[MaxCars];
    readonly float[] _prevPct = new float[MaxCars];
    readonly float[] _lastPct = new float[MaxCars];
    readonly bool[] _classified = new bool[MaxCars];
    int _lapsSession = -1;

    // Per-car line-crossing timer (works when iRacing reports no lap times).
    readonly float[] _timerPct = new float[MaxCars];
    readonly double[] _lineAt = new double[MaxCars];
    readonly float[] _ownLast = new float[MaxCars];
    readonly float[] _irLastAtLine = new float[MaxCars]; // iRacing's LastLapTime as of each car's last line cross
    double _timerT = double.NaN;
    int _timerSession = -1;
    string? _lastEstLog = null;
    string? _lastFlairLog = null; // dedupe for the "Driver flair from iRacing" diagnostic
    (int Session, Dictionary<int, (float Time, int Lap)> Cars) _resultBest = (-1, new Dictionary<int, (float Time, int Lap)>()); // official fastest per car this session

    int _incidentBaselineSession = -1;
    readonly Dictionary<int, int> _incidentBaseline = new(); // CarIdx -> incidents already on the car when first seen this session
    readonly HashSet<int> _incidentBaselineProvisional = new(); // recorded without result data yet
    readonly int[] _knownLapCompleted = new int[MaxCars]; // last LapCompleted seen for each car this session (-1 = none yet)
    int _knownLapSession = -1;

    // The values we publish, kept around so a value iRacing has carried over
    // from the previous session stays hidden until it really changes.
    readonly float[] _shownBest = new float[MaxCars];
    readonly float[] _shownLast = new float[MaxCars];
    readonly float[] _staleBest = new float[MaxCars]; // published best as of the session change
    readonly float[] _staleBestRaw = new float[MaxCars]; // raw iRacing value as of the session change
    readonly float[] _staleLast = new float[MaxCars]; // same, for LastLapTime
    readonly float[] _staleLastRaw = new float[MaxCars];
    int _staleSession = -1;

    public IRacingService(RaceState state, IHostApplicationLifetime lifetime, ILogger<IRacingService> logger)
    {
        _state = state;
        _lifetime = lifetime;
        _logger = logger;
        // The SDK is created here but does not connect until StartAsync calls Start.
        _sdk = new IRacingSdk(false, true, false, null);
    }

    /// <summary>The underlying iRacing SDK instance.</summary>
    public IRacingSdk Sdk => _sdk;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A value of 6 is taken as a 60 Hz tick, giving roughly 10 updates a second.
        _sdk.UpdateInterval = 6; // poll every 6th frame (60 Hz -> 10 Hz)

        _sdk.OnConnected += () =>
        {
            _state.IsConnected = true;
            _logger.LogInformation("Connected to iRacing");
        };
        _sdk.OnDisconnected += () =>
        {
            _state.IsConnected = false;
            _logger.LogWarning("Disconnected from iRacing");
            // Each disconnect gets a generation number. An exit check only acts if no newer
            // disconnect has happened since.
            var gen = Interlocked.Increment(ref _disconnects);
            _ = ExitIfSimClosedAsync(gen);
        };
        _sdk.OnException += ex => _logger.LogError(ex, "iRacing SDK error");
        _sdk.OnSessionInfo += OnSessionInfo;
        _sdk.OnTelemetryData += OnTelemetryData;

        _sdk.Start();
        _logger.LogInformation("Waiting for iRacing...");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _sdk.Stop();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Quits the app once iRacing is gone for good: after <see cref="ExitGrace"/>
    /// with no reconnect, no newer disconnect in charge and no iRacing process running.
    /// </summary>
    async Task ExitIfSimClosedAsync(int disconnect)
    {
        try
        {
            // Waiting on ApplicationStopping ends the check early with a cancellation when the app
            // is already shutting down. That cancellation is swallowed below.
            await Task.Delay(ExitGrace, _lifetime.ApplicationStopping);
            // A reconnect within the grace period, or a newer disconnect whose own check is in
            // charge, cancels this exit.
            if (_state.IsConnected || disconnect != Volatile.Read(ref _disconnects))
                return;
            if (SimProcessRunning())
                return;
            _logger.LogInformation("iRacing has closed; exiting");
            _lifetime.StopApplication();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not check whether iRacing has closed");
        }
    }

    /// <summary>Whether any iRacing simulator process is running.</summary>
    internal static bool SimProcessRunning()
    {
        var processes = Process.GetProcesses();
        try
        {
            return processes.Any(p => p.ProcessName.StartsWith("iRacingSim", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // Every Process returned holds an OS handle, so all of them are disposed, not just the
            // one that matched.
            foreach (var p in processes)
                p.Dispose();
        }
    }

    internal void OnSessionInfo()
    {
        try
        {
            var info = _sdk.Data.SessionInfo;
            var weekend = info.WeekendInfo;
            _state.TrackName = weekend?.TrackDisplayName ?? "";
            _state.TrackConfig = weekend?.TrackConfigName ?? "";
            _state.TrackCity = weekend?.TrackCity ?? "";
            _state.TrackCountry = weekend?.TrackCountry ?? "";
            _state.TrackId = weekend?.TrackID ?? 0;
            _state.TrackLengthMeters = ParseTrackLength(weekend?.TrackLength);
            _state.SimMode = weekend?.SimMode ?? "";
            _state.SubSessionId = weekend?.SubSessionID ?? 0;
            _state.Sessions = (info.SessionInfo?.Sessions ?? new())
                .Select(s => new SessionDef(s.SessionNum, s.SessionType ?? "",
                    ParseLimit(s.SessionLaps), ParseLimit(s.SessionTime), s.SessionNumLapsToAvg))
                .ToList();
            _state.QualifyScoring = weekend?.WeekendOptions?.QualifyScoring ?? "";
            var sessionNum = _sdk.Data.GetInt("SessionNum");
            var sessionInfo = info.SessionInfo?.Sessions?.FirstOrDefault(s => s.SessionNum == sessionNum);

            // Incidents per car according to this session's results; anything
            // beyond that already on the car is taken as a baseline and
            // subtracted from the incident counts.
            var resultIncidents = (sessionInfo?.ResultsPositions ?? [])
                .GroupBy(r => r.CarIdx).ToDictionary(g => g.Key, g => g.Max(r => r.Incidents));

            _resultBest = (sessionNum, (sessionInfo?.ResultsPositions ?? [])
                .Where(r => r.FastestTime > 0f)
                .GroupBy(r => r.CarIdx)
                .ToDictionary(g => g.Key, g => { var b = g.MinBy(r => r.FastestTime); return (b.FastestTime, b.FastestLap); }));

            // Incident baselines are per session and reset when the session number changes.
            if (sessionNum != _incidentBaselineSession)
            {
                _incidentBaselineSession = sessionNum;
                _incidentBaseline.Clear();
                _incidentBaselineProvisional.Clear();
            }

            var drivers = new Dictionary<int, DriverInfo>();
            foreach (var d in info.DriverInfo?.Drivers ?? [])
            {
                var fromResults = resultIncidents.GetValueOrDefault(d.CarIdx, -1);
                // max(Cur, Team): whichever counter iRacing populates.
                var raw = Math.Max(d.CurDriverIncidentCount, d.TeamIncidentCount);
                // A baseline is set once per car per session. It is only replaced when the earlier
                // one was provisional and results have now arrived.
                if (!_incidentBaseline.ContainsKey(d.CarIdx)
                    || (fromResults >= 0 && _incidentBaselineProvisional.Contains(d.CarIdx)))
                {
                    // Results knowledge outranks a baseline recorded without it;
                    // an established baseline stands if a later info update
                    // arrives with empty results.
                    _incidentBaseline[d.CarIdx] = raw > 0
                        ? Math.Max(0, raw - Math.Max(0, fromResults)) : 0;
                    if (fromResults >= 0) _incidentBaselineProvisional.Remove(d.CarIdx);
                    else _incidentBaselineProvisional.Add(d.CarIdx);
                    _logger.LogInformation("Incident baseline for car {CarIdx} set to {Baseline} (carried {Carried}, from results {FromResults}{Provisional})",
                        d.CarIdx, _incidentBaseline[d.CarIdx], raw, fromResults, fromResults < 0 ? ", provisional" : "");
                }
                // A negative raw count is passed through unchanged rather than offset.
                var adjusted = raw >= 0 ? raw - _incidentBaseline[d.CarIdx] : raw;
                // The results count is a floor. The published count never drops below what the
                // results report.
                adjusted = Math.Max(adjusted, fromResults);
                // Replays don't show incident counts.
                if (_state.IsReplay) adjusted = -1;
                drivers[d.CarIdx] = new DriverInfo(d.CarIdx, CleanName(d.UserName ?? ""), d.CarNumber ?? "", d.CarNumberRaw,
                    d.TeamName ?? "", d.CarClassShortName ?? d.CarScreenNameShort ?? "",
                    d.CarIsPaceCar == 1, d.IsSpectator == 1,
                    NormalizeColor(d.CarClassColor), d.IRating, d.LicString ?? "", d.CarClassEstLapTime, d.CarScreenName ?? "",
                    d.FlairName ?? "", Countries.CodeFor(d.FlairName),
                    adjusted,
                    DesignColors(d.CarDesignStr, skip: 1), DesignColors(d.HelmetDesignStr, skip: 1), DesignColors(d.CarNumberDesignStr, skip: 2));
            }
            _state.Drivers = drivers;

            var flairLog = string.Join("; ", (info.DriverInfo?.Drivers ?? [])
                .Where(d => d.CarIsPaceCar != 1 && d.IsSpectator != 1)
                .Select(d => $"{CleanName(d.UserName ?? "")}: flair {d.FlairID} '{d.FlairName}' -> '{Countries.CodeFor(d.FlairName)}', club '{d.ClubName}'"));
            if (flairLog != _lastFlairLog)
            {
                _lastFlairLog = flairLog;
                _logger.LogInformation("Driver flair from iRacing: {Flair}", flairLog);
            }

            var estLog = string.Join(", ", drivers.Values.Where(x => !x.IsPaceCar && !x.IsSpectator)
                .Select(x => x.EstLapTime.ToString("0.###")).Distinct());
            if (estLog != _lastEstLog)
            {
                _lastEstLog = estLog;
                _logger.LogInformation("iRacing's estimated lap times: {Est}", estLog);
            }

            _state.PaceCarIdx = info.DriverInfo?.PaceCarIdx ?? -1;
            // Falls back to the driver flagged as the pace car when the session info gives no
            // index.
            if (_state.PaceCarIdx < 0)
                _state.PaceCarIdx = drivers.Values.FirstOrDefault(d => d.IsPaceCar)?.CarIdx ?? -1;

            _state.RubberState = sessionInfo?.SessionTrackRubberState ?? "";

            // Race-session qualifying result: what the grid was built from.
            var raceSession = sessionInfo is { SessionType.Length: > 0 } qs
                              && qs.SessionType.Contains("Race", StringComparison.OrdinalIgnoreCase)
                ? qs
                : info.SessionInfo?.Sessions?.FirstOrDefault(s =>
                    s.SessionType?.Contains("Race", StringComparison.OrdinalIgnoreCase) ?? false);
            var positions = (raceSession?.QualifyPositions ?? [])
                .Select(q => (q.CarIdx, q.Position, q.FastestTime))
                .ToList();
            if (positions.Count == 0)
            {
                // Fall back to the separate qualifying results section.
                positions = (info.QualifyResultsInfo?.Results ?? [])
                    .Select(q => (q.CarIdx, q.Position, q.FastestTime))
                    .ToList();
            }
            _state.Grid = positions
                .Where(g => drivers.TryGetValue(g.CarIdx, out var d) && !d.IsPaceCar && !d.IsSpectator)
                .OrderBy(g => g.Position)
                .Select((g, n) => new GridSlot(g.CarIdx, n + 1, g.FastestTime))
                .ToList();
            var priorCameraGroups = string.Join(", ", _state.CameraGroups.Select(g => g.Name));
            _state.CameraGroups = (info.CameraInfo?.Groups ?? [])
                .Select(g => new CameraGroup(g.GroupNum, g.GroupName ?? "",
                    string.Equals(g.IsScenic, "true", StringComparison.OrdinalIgnoreCase)
                    || (g.GroupName ?? "").Contains("Scenic", StringComparison.OrdinalIgnoreCase)))
                .Where(g => !g.Name.Equals("Static", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Logged only when the set of group names changes, not on every session info update.
            if (priorCameraGroups != string.Join(", ", _state.CameraGroups.Select(g => g.Name)))
                _logger.LogDebug("Camera groups: {Groups}", string.Join(", ", _state.CameraGroups.Select(g => g.IsScenic ? $"{g.Name} (scenic)" : g.Name)));
            _state.SessionType = sessionInfo?.SessionType ?? "";
            _state.SessionName = sessionInfo?.SessionName ?? "";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse session info");
        }
    }

    internal void OnTelemetryData()
    {
        try
        {
            // All per-car buffers are refilled each frame. The later steps change _bestLap and
            // _lastLap in place, so their order matters.
            var data = _sdk.Data;
            data.GetIntArray("CarIdxPosition", _position, 0, MaxCars);
            data.GetIntArray("CarIdxLap", _lap, 0, MaxCars);
            data.GetIntArray("CarIdxLapCompleted", _lapCompleted, 0, MaxCars);
            data.GetFloatArray("CarIdxLapDistPct", _lapDist, 0, MaxCars);
            data.GetBoolArray("CarIdxOnPitRoad", _onPit, 0, MaxCars);
            data.GetFloatArray("CarIdxF2Time", _f2Time, 0, MaxCars);
            data.GetIntArray("CarIdxTrackSurface", _surface, 0, MaxCars);
            data.GetIntArray("CarIdxClassPosition", _classPosition, 0, MaxCars);
            data.GetFloatArray("CarIdxLastLapTime", _lastLap, 0, MaxCars);
            data.GetFloatArray("CarIdxBestLapTime", _bestLap, 0, MaxCars);
            data.GetFloatArray("CarIdxEstTime", _estTime, 0, MaxCars);
            // The flags array may be absent, so a failed read is ignored and the buffer keeps its
            // previous contents.
            Try(() => data.GetBitFieldArray("CarIdxSessionFlags", _carFlags, 0, MaxCars), 0);

            var sessionNum = data.GetInt("SessionNum");

            // The last lap each car completed, kept per session.
            if (sessionNum != _knownLapSession)
            {
                _knownLapSession = sessionNum;
                Array.Fill(_knownLapCompleted, -1);
            }
            for (var i = 0; i < MaxCars; i++)
                if (_lapCompleted[i] >= 0) _knownLapCompleted[i] = _lapCompleted[i];

            var replayPlaying = Try(() => data.GetBool("IsReplayPlaying"), false);

            // Best-lap backfill from the official results. It only fills an empty telemetry best.
            // It waits until the car has completed the lap that set the result, so a replay does
            // not show a best lap before it happens. With no known lap count, live data takes the
            // result at once, but a replay does not.
            if (_resultBest.Session == sessionNum && _resultBest.Cars != null)
                foreach (var (carIdx, (t, lap)) in _resultBest.Cars)
                    if (carIdx is >= 0 and < MaxCars && _bestLap[carIdx] <= 0
                        && (_knownLapCompleted[carIdx] >= lap
                            || (!replayPlaying && _knownLapCompleted[carIdx] < 0)))
                        _bestLap[carIdx] = t;

            TimeLaps(sessionNum, data.GetDouble("SessionTime"));
            // Must run after TimeLaps and the results backfill, so that carried-over values from
            // any source are blanked before publishing.
            ScrubCarriedOverLaps(sessionNum);

            var drivers = _state.Drivers;
            var cars = new List<CarState>(MaxCars);
            for (var i = 0; i < MaxCars; i++)
            {
                // Skip the pace car and spectators.
                if (!drivers.TryGetValue(i, out var d) || d.IsPaceCar || d.IsSpectator)
                    continue;
                cars.Add(new CarState(i, _position[i], _lap[i], _lapCompleted[i],
                    _lapDist[i], _onPit[i], _f2Time[i], _surface[i], _classPosition[i],
                    _lastLap[i], _bestLap[i], _estTime[i], _carFlags[i]));
            }

            // The session type follows the session number in telemetry, which can differ from the
            // one session info last described, as in replays.
            var replaySession = _state.Sessions.FirstOrDefault(s => s.SessionNum == sessionNum);
            if (replaySession != null)
                _state.SessionType = replaySession.SessionType;

            var sessionState = data.GetInt("SessionState");
            SmoothLaps(sessionNum);
            // Live positions replace iRacing's only during green-flag racing in a race session.
            if (_state.IsRaceSession && sessionState == RacingState)
                cars = LivePositions(cars, drivers);

            var paceIdx = _state.PaceCarIdx;
            var pace = paceIdx >= 0 && paceIdx < MaxCars
                ? new PaceCarState(paceIdx, _onPit[paceIdx], _surface[paceIdx], _lapDist[paceIdx])
                : null;

            var conditions = new Conditions(
                AirTemp: Try(() => data.GetFloat("AirTemp"), 0f),
                TrackTemp: Try(() => data.GetFloat("TrackTempCrew"), 0f),
                TrackWetness: Try(() => data.GetInt("TrackWetness"), 0),
                Precipitation: Try(() => data.GetFloat("Precipitation"), 0f),
                Skies: Try(() => data.GetInt("Skies"), -1),
                WindSpeed: Try(() => data.GetFloat("WindVel"), 0f),
                DeclaredWet: Try(() => data.GetBool("WeatherDeclaredWet"), false),
                Humidity: Try(() => data.GetFloat("RelativeHumidity"), 0f));
            var camGroup = data.GetInt("CamGroupNumber");
            var playerIdx = data.GetInt("PlayerCarIdx");
            var player = playerIdx >= 0 && playerIdx < MaxCars
                ? new PlayerSample(playerIdx, data.GetFloat("Yaw"), data.GetFloat("Speed"),
                    _lapDist[playerIdx], data.GetBool("IsOnTrack"), _onPit[playerIdx])
                : null;

            _state.Publish(new RaceSnapshot(
                CapturedAt: DateTime.UtcNow,
                SessionTime: data.GetDouble("SessionTime"),
                SessionNum: sessionNum,
                SessionState: sessionState,
                SessionFlags: data.GetBitField("SessionFlags"),
                LapsRemaining: data.GetInt("SessionLapsRemainEx"),
                CamCarIdx: data.GetInt("CamCarIdx"),
                Cars: cars,
                CamGroupNumber: camGroup,
                SessionTimeRemaining: data.GetDouble("SessionTimeRemain"),
                Player: player,
                Weather: conditions,
                PaceCar: pace,
                ScenicActive: Try(() => (data.GetBitField("CamCameraState") & 0x02u) != 0, false)
                    || _state.CameraGroups.Any(g => g.IsScenic && g.GroupNum == camGroup),
                // -1 when the replay values can't be read.
                ReplayTime: Try(() => data.GetDouble("ReplaySessionTime"), -1d),
                ReplaySessionNum: Try(() => data.GetInt("ReplaySessionNum"), -1),
                Paused: Try(() => data.GetInt("ReplayPlaySpeed"), 1) == 0,
                TimeOfDay: Try(() => (double)data.GetFloat("SessionTimeOfDay"), -1d)));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Telemetry read failed");
        }
    }

    /// <summary>
    /// Hides official lap times iRacing carries over from the previous session.
    /// The values shown and the raw values at the session change are remembered;
    /// best and last lap times are each hidden while they still match them.
    /// </summary>
    void ScrubCarriedOverLaps(int sessionNum)
    {
        if (sessionNum != _staleSession)
        {
            var hadSession = _staleSession >= 0;
            _staleSession = sessionNum;
            for (var i = 0; i < MaxCars; i++)
            {
                // The first session seen has nothing carried over, so all stale values are zero
                // and nothing is hidden.
                _staleBest[i] = hadSession ? _shownBest[i] : 0f;
                _staleBestRaw[i] = hadSession ? _bestLap[i] : 0f;
                _staleLast[i] = hadSession ? _shownLast[i] : 0f;
                _staleLastRaw[i] = hadSession ? _lastLap[i] : 0f;
            }
            if (hadSession)
                _logger.LogInformation("Session {Session}: hiding lap times carried over for {Shown} cars ({Raw} still in telemetry)",
                    sessionNum, _staleBest.Count(t => t > 0), _staleBestRaw.Count(t => t > 0));
        }

        for (var i = 0; i < MaxCars; i++)
        {
            ScrubCarriedOverLap(ref _bestLap[i], ref _staleBest[i], ref _staleBestRaw[i]);
            ScrubCarriedOverLap(ref _lastLap[i], ref _staleLast[i], ref _staleLastRaw[i]);
            // Latch the cleaned values for the next session change.
            _shownBest[i] = _bestLap[i];
            _shownLast[i] = _lastLap[i];
        }
    }

    /// <summary>
    /// Blanks <paramref name="value"/> while it still equals a carried-over value;
    /// once it has changed, the carried-over values are forgotten.
    /// </summary>
    internal static void ScrubCarriedOverLap(ref float value, ref float stale, ref float staleRaw)
    {
        // Nothing was carried over for this car, so the value passes untouched. The negated
        // comparisons also treat NaN as "not positive".
        if (!(stale > 0f) && !(staleRaw > 0f))
            return;
        if (!(value > 0f))
            return;
        // The value is hidden while it matches either the value we showed or the raw iRacing value
        // at the session change. The raw value matters when the shown one was itself our own
        // timing or a backfill.
        if (SameLapTime(value, stale) || SameLapTime(value, staleRaw))
        {
            value = 0f;
            return;
        }
        // The value has moved on, so the carried-over values are cleared. From then on they never
        // hide a later lap that happens to have the same time.
        stale = staleRaw = 0f;
    }

    /// <summary>
    /// A tolerance of half a millisecond absorbs float noise. A non-positive reference never
    /// matches, so a 0 stale value cannot blank a real time.
    /// </summary>
    internal static bool SameLapTime(float a, float b) => b > 0f && Math.Abs(a - b) < 0.0005f;

    /// <summary>
    /// Times laps from CarIdxLapDistPct line crossings, interpolating the moment
    /// of crossing between samples. Our own time replaces iRacing's LastLapTime
    /// only while iRacing's value hasn't moved on since the crossing and differs
    /// from ours by at least 0.3 s.
    /// </summary>
    void TimeLaps(int sessionNum, double t)
    {
        // Session change or telemetry discontinuity: restart cleanly instead
        // of faking a crossing from before the gap.
        var restart = sessionNum != _timerSession || double.IsNaN(_timerT)
                      || t < _timerT || t - _timerT > 2;
        var prevT = _timerT;
        _timerSession = sessionNum;
        _timerT = t;

        for (var i = 0; i < MaxCars; i++)
        {
            var dist = _lapDist[i];
            var prevDist = _timerPct[i];
            _timerPct[i] = dist;
            // A negative LapDistPct means the car is not on track. This car is skipped and only
            // resynchronised here; it is never timed across the gap.
            if (restart || dist < 0 || prevDist < 0)
            {
                // Per-car discontinuity: restart that car's timer without
                // crediting the first crossing with any elapsed time.
                if (restart || dist < 0)
                {
                    _lineAt[i] = double.NaN;
                    _ownLast[i] = 0f;
                }
                if (restart)
                    _timerPct[i] = dist < 0 ? -1f : dist;
                continue;
            }

            if (prevDist > 0.75f && dist < 0.25f)
            {
                // Interpolate the line crossing instead of stamping the sample
                // we happened to land on.
                var wrapped = (1f - prevDist) + dist;
                // Fraction of the sample interval spent before the line. Example: prevDist 0.9 and
                // dist 0.1 give wrapped 0.2 and frac 0.5, so the crossing sits halfway between the
                // two samples. A zero wrap cannot divide by zero; it takes the whole interval.
                var frac = wrapped > 0f ? (1f - prevDist) / wrapped : 1f;
                var crossAt = prevT + (t - prevT) * frac;

                var dt = crossAt - _lineAt[i];
                // A lap is only credited when the previous crossing is known and more than 10 s
                // have passed. That rejects the first crossing after a restart and any jitter back
                // and forth over the line.
                _ownLast[i] = !double.IsNaN(_lineAt[i]) && dt > 10 ? (float)dt : 0f;
                // Within 0.3 s of iRacing's own figure, iRacing's value is kept and ours is
                // dropped.
                if (Math.Abs(_lastLap[i] - _ownLast[i]) < 0.3f)
                    _ownLast[i] = 0f;
                _lineAt[i] = crossAt;
                // Remembers iRacing's value at this crossing so the check below can tell when
                // iRacing publishes a newer lap.
                _irLastAtLine[i] = _lastLap[i];
            }
            else if (prevDist < 0.25f && dist > 0.75f)
            {
                // Backwards past the line (spin): the next timed lap starts here.
                _lineAt[i] = double.NaN;
                _ownLast[i] = 0f;
            }

            // Once iRacing's last lap has moved on from what it was when we
            // timed the crossing, its own value is used again.
            if (_ownLast[i] > 0f)
            {
                // Exact comparison is deliberate: any change at all in iRacing's value means it
                // has caught up, so our timed value is dropped for good.
                if (_lastLap[i] != _irLastAtLine[i]) _ownLast[i] = 0f;
                else _lastLap[i] = _ownLast[i];
            }
        }
    }

    static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); } catch { return fallback; }
    }

    void SmoothLaps(int sessionNum)
    {
        var sessionChanged = sessionNum != _lapsSession;
        _lapsSession = sessionNum;
        for (var i = 0; i < MaxCars; i++)
        {
            if (sessionChanged)
            {
                // On a session change every car starts unacquired, so its first sample takes
                // iRacing's count.
                _prevPct[i] = -1; _lastPct[i] = 0; _classified[i] = false;
            }
            var dist = _lapDist[i];
            var prev = _prevPct[i];
            if (dist < 0)
            {
                // CarIdxLapDistPct -1 means "not on track": keep the last
                // counted lap.
                _prevPct[i] = -1;
                // A car that is off track when a new session begins still takes iRacing's count.
                // Otherwise, its last counted lap stands.
                if (prev < 0 && sessionChanged)
                    _laps[i] = _lapCompleted[i];
            }
            else
            {
                // Trust iRacing's count mid-lap and on first acquisition;
                // near the line, count crossings ourselves.
                if (prev < 0 || (dist is >= 0.2f and <= 0.8f))
                {
                    _laps[i] = _lapCompleted[i];
                }
                else if (prev > 0.75f && dist < 0.25f) // forward S/F cross
                {
                    _laps[i]++;
                }
                else if (prev < 0.25f && dist > 0.75f) // backwards across S/F
                {
                    _laps[i]--;
                }
                // _lastPct keeps the last on-track position. LivePositions uses it for a car whose
                // position currently reads -1.
                _prevPct[i] = _lastPct[i] = dist;
            }
        }
    }

    List<CarState> LivePositions(List<CarState> cars, IReadOnlyDictionary<int, DriverInfo> drivers)
    {
        // Cars iRacing has shown with a position at least once this session.
        foreach (var c in cars)
            if (c.Position > 0) _classified[c.CarIdx] = true;

        // Race order from our own lap counters and track position, ties broken
        // by iRacing's position; overall and in-class positions are replaced.
        var ordered = cars.Where(c => _classified[c.CarIdx])
            .OrderByDescending(c => _laps[c.CarIdx] + (c.LapDistPct >= 0 ? c.LapDistPct : _lastPct[c.CarIdx]))
            .ThenBy(c => c.Position <= 0 ? int.MaxValue : c.Position)
            .ToList();
        var pos = new Dictionary<int, (int Overall, int InClass)>();
        var classCount = new Dictionary<string, int>();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Unknown drivers share the "" class for in-class counting.
            var cls = drivers.TryGetValue(ordered[i].CarIdx, out var d) ? d.CarClass : "";
            classCount[cls] = classCount.GetValueOrDefault(cls) + 1;
            pos[ordered[i].CarIdx] = (i + 1, classCount[cls]);
        }
        // Cars never classified keep iRacing's positions unchanged.
        return cars.Select(c => pos.TryGetValue(c.CarIdx, out var p)
            ? c with { Position = p.Overall, ClassPosition = p.InClass }
            : c).ToList();
    }

    internal static string CleanName(string name)
    {
        var cleaned = string.Join(' ',
            name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'))
                .Where(w => w.Length > 0));
        return cleaned.Length > 0 ? cleaned : name;
    }

    /// <summary>
    /// "40FAFF" / "0x40FAFF" to the "#rrggbb" form; blank if unusable or zero.
    /// </summary>
    static string NormalizeColor(string? c)
    {
        if (string.IsNullOrWhiteSpace(c)) return "";
        // Example: "0x40FAFF" and "40FAFF" both give "#40faff". A value of 0 or anything that is
        // not hex gives "".
        var hex = c.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? c[2..] : c;
        if (!int.TryParse(hex, NumberStyles.HexNumber, null, out var value) || value == 0) return "";
        // x6 pads to six digits, so "FF" gives "#0000ff".
        return $"#{value:x6}";
    }

    /// <summary>
    /// Up to three "#rrggbb" colours from iRacing's comma-separated design
    /// string, after skipping the leading <paramref name="skip"/> entries.
    /// </summary>
    static IReadOnlyList<string> DesignColors(string? design, int skip) =>
        (design ?? "").Split(',', StringSplitOptions.TrimEntries).Skip(skip)
        .Where(s => s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, null, out _))
        .Take(3)
        .Select(s => "#" + s.ToLowerInvariant()).ToList();

    readonly IHostApplicationLifetime _lifetime;
    int _disconnects;
    readonly RaceState _state;
    readonly ILogger<IRacingService> _logger;
    /// <summary>
    /// Rounds to the nearest whole number. Example: "10 laps" gives 10, while "unlimited" or "-1
    /// sec" gives null.
    /// </summary>
    internal static int? ParseLimit(string? s) => ParseNumber(s) is { } v ? (int)Math.Round(v) : default(int?);

    /// <summary>Session lap/time limits arrive as strings like "10 laps" or "-1 sec"; non-positive or "unlimited" parses to null.</summary>
    static double? ParseNumber(string? s) =>
        double.TryParse((s ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;

    /// <summary>WeekendInfo.TrackLength arrives as strings like "4.30 km", "2.73 mi" or "1200.00 m"; metres, 0 = unknown.</summary>
    static double ParseTrackLength(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var parts = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: "4.30 km" gives 4300, "2.73 mi" gives about 4393.5, and a bare number is read
        // as kilometres.
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0;
        var unit = parts.Length > 1 ? parts[1].ToLowerInvariant() : "km";
        // Any unit other than "mi…" or exactly "m" is treated as kilometres.
        return unit.StartsWith("mi") ? v * 1609.344 : unit == "m" ? v : v * 1000;
    }
}
