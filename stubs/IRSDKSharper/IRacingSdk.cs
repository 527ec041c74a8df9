// Stand-in for the iRacing SDK wrapper IRSDKSharper (not served by any registry) and for the sim
// behind it: instead of reading the sim's shared memory it plays a recorded session (see
// Recording.cs), named by IRSDK_RECORDING; none set = never connects, like a sim that isn't running.
// IRSDK_SPEED (default 1) runs the ticks that many times faster than wall time.
using System.Diagnostics;
using System.Globalization;

namespace IRSDKSharper;

public sealed class IRacingSdk
{
    /// <summary>The arguments are the wrapper's options; the stand-in has none to set.</summary>
    public IRacingSdk(bool throwYamlExceptions = false, bool enableSessionInfo = true, bool enableLog = false, object? options = null) { }

    /// <summary>Telemetry frames (at 60 a second) per OnTelemetryData: 6 gives ten a second.</summary>
    public int UpdateInterval { get; set; } = 1;

    public IRacingSdkData Data { get; } = new();

    public event Action? OnConnected;
    public event Action? OnDisconnected;
    public event Action? OnSessionInfo;
    public event Action? OnTelemetryData;
    public event Action<Exception>? OnException;

    readonly object _gate = new();
    Thread? _thread;
    CancellationTokenSource? _stop;
    Recording? _rec;
    double _live, _view, _rate = 1; // recording timeline: live end, what is shown, replay rate
    bool _atLive = true;
    int _speed = 1, _info = -1;
    int? _camCar, _camGroup;

    public void Start()
    {
        var path = Environment.GetEnvironmentVariable("IRSDK_RECORDING");
        if (string.IsNullOrWhiteSpace(path) || _thread != null) return;
        var stop = _stop = new CancellationTokenSource();
        _thread = new Thread(() => Play(path, stop.Token)) { IsBackground = true, Name = "IRSDKSharper playback" };
        _thread.Start();
    }

    public void Stop()
    {
        _stop?.Cancel();
        if (_thread != Thread.CurrentThread) _thread?.Join(2000);
        _thread = null;
    }

    void Play(string path, CancellationToken stop)
    {
        try
        {
            var rec = Recording.Load(path);
            lock (_gate)
            {
                (_rec, _live, _view, _rate, _speed, _info, _camCar, _camGroup) = (rec, 0, 0, 1, 1, -1, null, null);
                _atLive = !rec.IsReplay;
            }
            OnConnected?.Invoke();
            var clock = Stopwatch.StartNew();
            var due = 0.0;
            while (!stop.IsCancellationRequested)
            {
                var tick = Math.Max(1, UpdateInterval) / 60.0;
                bool end, infoChanged;
                lock (_gate)
                {
                    end = Advance(tick);
                    infoChanged = Show();
                }
                try
                {
                    if (infoChanged) OnSessionInfo?.Invoke();
                    OnTelemetryData?.Invoke();
                }
                catch (Exception e) { OnException?.Invoke(e); }
                if (end) break;
                due += tick / PlaybackSpeed();
                var wait = due - clock.Elapsed.TotalSeconds;
                if (wait > 0) stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
            }
            if (!stop.IsCancellationRequested) OnDisconnected?.Invoke();
        }
        catch (Exception e) { OnException?.Invoke(e); }
    }

    static double PlaybackSpeed() =>
        double.TryParse(Environment.GetEnvironmentVariable("IRSDK_SPEED"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 1;

    /// <summary>Moves the sim on by one tick; true once the recording is over.</summary>
    bool Advance(double dt)
    {
        var rec = _rec!;
        if (!rec.IsReplay) _live = Math.Min(_live + dt, rec.End);
        else _live = rec.End;
        if (_atLive) _view = _live;
        else
        {
            _view = Math.Clamp(_view + dt * _rate, 0, _live);
            if (!rec.IsReplay && _view >= _live) (_atLive, _rate, _speed) = (true, 1, 1);
        }
        return rec.IsReplay ? _view >= rec.End && _rate > 0 : _live >= rec.End;
    }

    /// <summary>Publishes the values at the shown moment; true when the session info changed.</summary>
    bool Show()
    {
        var rec = _rec!;
        var v = rec.At(_view);
        if (_camCar is { } car) v["CamCarIdx"] = [car];
        if (_camGroup is { } group) v["CamGroupNumber"] = [group];
        var replaying = rec.IsReplay || !_atLive;
        v["IsReplayPlaying"] = [replaying ? 1 : 0];
        v["ReplaySessionTime"] = [v["SessionTime"][0]];
        v["ReplaySessionNum"] = [v["SessionNum"][0]];
        v["ReplayPlaySpeed"] = [_atLive ? 1 : _speed];
        Data.Values = v;
        var info = v.TryGetValue("SessionInfoUpdate", out var u) ? Math.Clamp((int)u[0], 0, rec.Infos.Count - 1) : 0;
        if (info == _info) return false;
        _info = info;
        Data.SessionInfo = rec.Infos[info];
        return true;
    }

    /// <summary>Plays the replay at <paramref name="speed"/> (negative = backwards), or at
    /// 1/(speed+1) in slow motion; 0 pauses. Leaves the live picture unless it is normal speed.</summary>
    public void ReplaySetPlaySpeed(int speed, bool slowMotion)
    {
        lock (_gate)
        {
            if (_atLive && speed == 1 && !slowMotion) return;
            (_speed, _atLive) = (speed, false);
            _rate = slowMotion && speed != 0 ? Math.Sign(speed) / (Math.Abs(speed) + 1.0) : speed;
        }
    }

    public void ReplaySearchSessionTime(int sessionNum, int sessionTimeMS)
    {
        lock (_gate)
        {
            if (_rec?.Sessions.GetValueOrDefault(sessionNum) is not { } s) return;
            Seek(s.Start + Math.Clamp(sessionTimeMS / 1000.0 - s.Time, 0, s.End - s.Start));
        }
    }

    /// <summary>Moves the replay as <see cref="IRacingSdkEnum.RpySrchMode"/> says: to its end, which in a
    /// live session is the live picture.</summary>
    public void ReplaySearch(int mode)
    {
        lock (_gate)
        {
            if (_rec is not { } rec) return;
            switch (mode)
            {
                case IRacingSdkEnum.RpySrchMode.ToEnd when !rec.IsReplay: (_atLive, _view, _rate, _speed) = (true, _live, 1, 1); break;
                case IRacingSdkEnum.RpySrchMode.ToEnd: Seek(rec.End); break;
            }
        }
    }

    void Seek(double to)
    {
        _view = Math.Clamp(to, 0, _live);
        _atLive = !_rec!.IsReplay && _view >= _live;
    }

    /// <summary>Shows the car with number <paramref name="carNumber"/> (CarNumberRaw) on camera group <paramref name="group"/> (0 keeps the group).</summary>
    public void CamSwitchNum(int carNumber, int group, int camera = 0)
    {
        lock (_gate)
        {
            var car = Data.SessionInfo.DriverInfo?.Drivers?.FirstOrDefault(d => d.CarNumberRaw == carNumber)?.CarIdx ?? -1;
            SwitchTo(car, group);
        }
    }

    void SwitchTo(int car, int group)
    {
        if (car >= 0) _camCar = car;
        if (group > 0) _camGroup = group;
    }
}
