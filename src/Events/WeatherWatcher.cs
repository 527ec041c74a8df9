using evneRix.Telemetry;

namespace evneRix.Events;

/// <summary>
/// Reports changes in the conditions - rain starting or stopping, the session being declared wet,
/// the track wetting or drying, and the surface heating up or cooling down - as spoken race events,
/// and keeps a short weather trend clause on the race state. Temperatures come from the telemetry
/// conditions block.
/// </summary>
internal sealed class WeatherWatcher(RaceState state)
{
    // The state carries the weather trend clause.
    private readonly RaceState _state = state;

    // Track temperature is called in steps of this many degrees, so a degree or two back and
    // forth is not called.
    private const float TrackTempStep = 3f;
    // Temperatures are reported at most this often.
    private const double TrackTempCallGapSeconds = 180;
    // Wetness is called more tightly than temperature: a move between moisture levels is a
    // direct prompt to start thinking rain tyres, so it is spoken when the level changes,
    // at most this often.
    private const double WetnessCallGapSeconds = 90;
    // Rain starting/stopping uses a small hysteresis so drizzle that flickers around the
    // threshold does not call it again and again.
    private const float RainStarts = 0.02f;
    /// <summary>
    /// Rain counts as stopped only below this, well under the start threshold; a reading between
    /// the two keeps whichever state was last called.
    /// </summary>
    private const float RainStops = 0.005f;
    // The recent temperature trend is summarised over about five minutes.
    private const double TrendWindowSeconds = 300;
    // The conditions as first seen, for the trend clause and the comparison with the start.
    private Conditions? _start;
    private double _startT;
    // The track temperature last reported aloud, and when
    private float _calledTrackTemp;
    private double _lastTempCallT;
    // The wetness level (iRacing's 0-7) last reported aloud, and when
    private int _calledWetness;
    private double _lastWetnessCallT;
    // Whether it is currently raining, and when that last changed.
    private bool _raining;
    /// <summary>
    /// NaN means no rain change seen this session; the trend clause then gives no duration.
    /// </summary>
    private double _rainChangedT = double.NaN;
    // Whether the session has been declared wet (rain tyres allowed).
    private bool _declaredWet;
    // A few minutes of (session time, track temp) readings.
    private readonly Queue<(double T, float Temp)> _history = new();

    /// <summary>Forgets the base values (new session).</summary>
    public void Reset()
    {
        // With no start conditions the next Update treats its reading as a new baseline and resets
        // the called values there.
        _start = null;
        _history.Clear();
        _rainChangedT = double.NaN;
        _state.WeatherTrend = "";
    }

    /// <summary>
    /// Weighs the conditions against what was last reported and returns any events, and keeps
    /// the trend clause current. <paramref name="qualifying"/> adds the qualifying angle to
    /// the spoken text.
    /// </summary>
    public List<RaceEvent> Update(RaceSnapshot cur, bool qualifying)
    {
        List<RaceEvent> events = [];
        Conditions? weather = cur.Weather;
        if (weather is null) return events;
        double t = cur.SessionTime;
        // Coasting/test time has no live conditions yet, which reads as a zero temperature;
        // wait for real data before calling the surface.
        bool haveTemps = weather.TrackTemp != 0f || weather.AirTemp != 0f;

        // A new session restarts the baseline, so conditions at formation are not shouted as
        // a change; so do the first live temperatures after a baseline taken without them.
        if (_start is null || t < _startT || haveTemps && _start.TrackTemp == 0f && _start.AirTemp == 0f)
        {
            _start = weather;
            _startT = t;
            _calledTrackTemp = weather.TrackTemp;
            _lastTempCallT = t;
            _calledWetness = weather.TrackWetness;
            _lastWetnessCallT = t;
            // Rain already falling at the baseline sets the flag silently, so no "rain has
            // started" call follows.
            _raining = weather.Precipitation > RainStarts;
            _declaredWet = weather.DeclaredWet;
            _history.Clear();
        }

        // A few minutes of temperatures, for the trend clause.
        if (_history.Count == 0 || t - _history.Last().T >= 10)
            _history.Enqueue((t, weather.TrackTemp));
        // Readings come at most one per 10 seconds; the oldest kept reading is at most 300 seconds
        // old, so Peek gives the start of the trend window.
        while (_history.Count > 0 && t - _history.Peek().T > TrendWindowSeconds)
            _history.Dequeue();

        // Rain starting or stopping.
        if (!_raining && weather.Precipitation > RainStarts)
        {
            _raining = true;
            _rainChangedT = t;
            // In qualifying, spell out the angle: times already set are unlikely to be beaten
            // once the track gets wet.
            Add(8, "Rain has started to fall" +
                (qualifying ? " - anyone yet to set a good lap may have missed their chance, as times are unlikely to get any quicker now." : " - grip is about to get a lot trickier."));
        }
        else if (_raining && weather.Precipitation < RainStops)
        {
            _raining = false;
            _rainChangedT = t;
            Add(6, "The rain has stopped" +
                (weather.TrackWetness > 1 ? ", though the track is still " + weather.Wetness : "") +
                (qualifying ? " - as it dries, the lap times should start to tumble." : "."));
        }

        // The session declared wet: the change that opens rain tyres.
        if (weather.DeclaredWet && !_declaredWet)
            Add(7, "The session has been declared wet: rain tyres are now allowed.");
        // Stored every update, so a wet declaration is spoken only on the update where it turns
        // on; clearing it says nothing.
        _declaredWet = weather.DeclaredWet;

        // Wetness moving between levels (drying or wetting), without waiting for the precip
        // thresholds to cross.
        if (weather.TrackWetness > 0 && _calledWetness > 0 &&
            weather.TrackWetness != _calledWetness &&
            t - _lastWetnessCallT >= WetnessCallGapSeconds)
        {
            // Higher wetness values are wetter here.
            bool wetter = weather.TrackWetness > _calledWetness;
            // Crossing the wet/dry line is the call that opens or closes rain tyres, so it carries a
            // higher priority than the in-between wetness steps.
            bool decisive = (_calledWetness <= 1) != (weather.TrackWetness <= 1);
            Add(decisive ? 7 : 5, "The track is " + (wetter ? "getting wetter" : "drying out") + ": it's now " + weather.Wetness +
                (qualifying ? (wetter ? " - it's getting harder to improve on the times already set." : " - times should keep coming down.") : "."));
            _calledWetness = weather.TrackWetness;
            _lastWetnessCallT = t;
        }
        else if (_calledWetness <= 0) // the first reading of a session overtakes a 0 default
        {
            // A wetness of 0 never starts or ends a called change; the first positive reading is
            // stored silently as the base.
            _calledWetness = weather.TrackWetness;
        }

        // The track temperature moving by a 3° step, at most every few minutes -
        // the surface is what grip and tyres are judged on, and after a shower it climbs fast.
        if (haveTemps && MathF.Abs(weather.TrackTemp - _calledTrackTemp) >= TrackTempStep &&
            t - _lastTempCallT >= TrackTempCallGapSeconds)
        {
            bool cooler = weather.TrackTemp < _calledTrackTemp;
            // The start comparison is added only after two minutes of session and with at least 1
            // degree of difference, e.g. 31°C now against 27°C gives ", 4 degrees hotter".
            string vsStart = t - _startT >= 120 && _start is { } start && MathF.Abs(weather.TrackTemp - start.TrackTemp) >= 1f
                ? $", {MathF.Abs(weather.TrackTemp - start.TrackTemp):0} degrees {(weather.TrackTemp < start.TrackTemp ? "cooler" : "hotter")} than at the start of the session"
                : "";
            // Temperature rarely beats a dry/wet call, so it stays at the routine weather level;
            // it weighs a little more in qualifying.
            bool wetSurface = _raining || weather.TrackWetness > 1;
            Add(qualifying ? 6 : 5,
                $"The track temperature has {(cooler ? "dropped" : "climbed")} to {weather.TrackTemp:0}°C{vsStart}" +
                (wetSurface ? "." : ". " + (cooler ? "A cooler track usually means more grip" + (qualifying ? ", so there could be time to find on the next laps." : ".") : "A hotter track usually means less grip" + (qualifying ? ", so the early times may be hard to beat." : "."))));
            _calledTrackTemp = weather.TrackTemp;
            _lastTempCallT = t;
        }

        // Rebuilt on every update with a reading, so the clause always reflects the latest
        // conditions.
        _state.WeatherTrend = Trend(weather, t, haveTemps);
        return events;

        void Add(int priority, string desc) =>
            events.Add(new RaceEvent(RaceEventType.Weather, priority, desc, -1, -1, t, false, 60));
    }

    /// <summary>
    /// The trend clause (for the Director LLM, not spoken): where the temperature
    /// and the wetness sit against the start of this sitting and the recent trend.
    /// </summary>
    private string Trend(Conditions w, double t, bool hasTemps)
    {
        // Set by Update before this is called, so it is never null here.
        Conditions start = _start!;
        List<string> parts = new();
        if (hasTemps)
        {
            float vsStart = w.TrackTemp - start.TrackTemp;
            // Compares with the oldest reading in the window, up to five minutes back; with one
            // reading no trend is given.
            float recent = _history.Count > 1 ? w.TrackTemp - _history.Peek().Temp : 0f;
            string rate = MathF.Abs(recent) >= 1f ? ", still " + (recent < 0 ? "falling" : "rising") : "";
            parts.Add(t - _startT >= 120 && MathF.Abs(vsStart) >= 1f
                ? $"track {w.TrackTemp:0}°C, {MathF.Abs(vsStart):0}°C {(vsStart < 0 ? "cooler" : "hotter")} than at the start of the session{rate}"
                : $"track temperature steady around {w.TrackTemp:0}°C{rate}");
        }

        if (_raining) parts.Add(double.IsNaN(_rainChangedT) ? "raining" : "raining for " + Minutes(t - _rainChangedT));
        else if (!double.IsNaN(_rainChangedT)) parts.Add("the rain stopped " + Minutes(t - _rainChangedT) + " ago");

        // Wetness changed against the start of the session.
        if (w.TrackWetness != start.TrackWetness && w.TrackWetness > 0 && start.TrackWetness > 0)
            parts.Add($"track now {w.Wetness} (was {start.Wetness})");

        // Skies only when they have moved off their start.
        if (w.Skies != start.Skies && w.Sky.Length > 0 && start.Sky.Length > 0)
            parts.Add($"skies now {w.Sky} (were {start.Sky})");

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Below 90 seconds it reads "about a minute"; above, minutes are rounded, e.g. 150 seconds
    /// gives "2 minutes".
    /// </summary>
    private static string Minutes(double seconds) => seconds < 90
        ? "about a minute"
        : $"{Math.Round(seconds / 60):0} minutes";
}
