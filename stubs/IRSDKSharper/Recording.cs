// Stand-in for the iRacing sim behind the IRSDKSharper wrapper (neither is served here): a recorded
// session the stand-in SDK plays. A recording is NAME.yaml + NAME.csv (IRSDK_RECORDING names either
// file, or NAME alone):
// - NAME.yaml: iRacing session-info YAML documents ("---" ... "..."), one per update of the session info;
// - NAME.csv: telemetry samples, '#' lines are comments, the first other line names the telemetry
//   variables; each row is one sample, values separated by spaces for per-car (CarIdx*) arrays,
//   an empty cell repeats the row before. Rows run in time order by SessionNum and SessionTime.
//   SessionInfoUpdate says which YAML document (from 0) holds at that moment.
// Between two samples of one session, the variables in Smooth move linearly (lap distance and yaw the
// short way round, lap distance crossing the line only at a sample); the others hold the earlier sample's value.
using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace IRSDKSharper;

sealed class Recording
{
    public required List<IRacingSdkSessionInfo> Infos { get; init; }
    /// <summary>Samples with their place on the recording's timeline (seconds from its start).</summary>
    public required List<(double At, Dictionary<string, double[]> Values)> Samples { get; init; }
    /// <summary>Per session: where it starts and ends on the timeline, and its SessionTime at the start.</summary>
    public required Dictionary<int, (double Start, double End, double Time)> Sessions { get; init; }
    public double End => Samples[^1].At;
    /// <summary>A replay file (SimMode "replay"): no live end, the whole recording can be watched.</summary>
    public bool IsReplay => Infos[0].WeekendInfo?.SimMode == "replay";

    static readonly HashSet<string> Smooth = ["SessionTime", "SessionTimeRemain", "SessionTimeOfDay", "Speed", "Yaw",
        "CarIdxLapDistPct", "CarIdxF2Time", "CarIdxEstTime", "AirTemp", "TrackTempCrew", "Precipitation", "WindVel", "RelativeHumidity"];
    // Cars not in the world read -1 for these, 0 for the rest.
    static readonly HashSet<string> Unset = ["CarIdxLap", "CarIdxLapCompleted", "CarIdxLapDistPct", "CarIdxTrackSurface"];
    const int MaxCars = 64;

    public static Recording Load(string path)
    {
        var yaml = Path.ChangeExtension(path, ".yaml");
        var csv = Path.ChangeExtension(path, ".csv");
        var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
        var parser = new Parser(new StringReader(File.ReadAllText(yaml)));
        parser.Consume<StreamStart>();
        var infos = new List<IRacingSdkSessionInfo>();
        while (parser.Accept<DocumentStart>(out _))
            infos.Add(deserializer.Deserialize<IRacingSdkSessionInfo>(parser));

        string[]? names = null;
        var samples = new List<(double At, Dictionary<string, double[]> Values)>();
        var sessions = new Dictionary<int, (double Start, double End, double Time)>();
        foreach (var line in File.ReadLines(csv))
        {
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var cells = line.Split(',');
            if (names == null) { names = cells.Select(c => c.Trim()).ToArray(); continue; }
            var row = samples.Count > 0 ? new Dictionary<string, double[]>(samples[^1].Values) : new();
            for (var i = 0; i < names.Length && i < cells.Length; i++)
                if (cells[i].Trim().Length > 0) row[names[i]] = Parse(names[i], cells[i]);
            var (num, time) = ((int)row["SessionNum"][0], row["SessionTime"][0]);
            var same = samples.Count > 0 && samples[^1].Values["SessionNum"][0] == num;
            var at = samples.Count == 0 ? 0 : samples[^1].At + (same ? time - samples[^1].Values["SessionTime"][0] : 1);
            sessions[num] = sessions.TryGetValue(num, out var s) ? s with { End = at } : (at, at, time);
            samples.Add((at, row));
        }
        if (infos.Count == 0 || samples.Count == 0) throw new InvalidDataException($"Recording {path} has no session info or no samples");
        return new Recording { Infos = infos, Samples = samples, Sessions = sessions };
    }

    static double[] Parse(string name, string cell)
    {
        var values = cell.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => v.StartsWith("0x")
            ? Convert.ToUInt32(v[2..], 16) : double.Parse(v, CultureInfo.InvariantCulture)).ToList();
        if (name.StartsWith("CarIdx"))
            values.AddRange(Enumerable.Repeat(Unset.Contains(name) ? -1.0 : 0.0, Math.Max(0, MaxCars - values.Count)));
        return values.ToArray();
    }

    /// <summary>The values at <paramref name="at"/> on the timeline, in a new dictionary.</summary>
    public Dictionary<string, double[]> At(double at)
    {
        var i = Samples.FindLastIndex(s => s.At <= at + 1e-6); // a tick on a sample takes it, whatever the rounding
        if (i < 0) i = 0;
        var (a, va) = Samples[i];
        var v = new Dictionary<string, double[]>(va);
        if (i + 1 >= Samples.Count) return v;
        var (b, vb) = Samples[i + 1];
        if (va["SessionNum"][0] != vb["SessionNum"][0] || b <= a) return v;
        var f = Math.Max(0, (at - a) / (b - a)); // a tick just short of the sample it took stays on it
        foreach (var name in Smooth)
            if (va.TryGetValue(name, out var x) && vb.TryGetValue(name, out var y))
                v[name] = x.Select((xi, k) => Mix(name, xi, k < y.Length ? y[k] : xi, f)).ToArray();
        return v;
    }

    static double Mix(string name, double a, double b, double f)
    {
        switch (name)
        {
            case "CarIdxLapDistPct":
                if (a < 0 || b < 0) return a;
                var p = a + (b - a - Math.Round(b - a)) * f;
                return p >= 1 ? 0.9999 : p - Math.Floor(p); // crosses the line only at a sample, with the lap count
            case "Yaw":
                var turn = b - a - Math.Round((b - a) / Math.Tau) * Math.Tau;
                var y = a + turn * f;
                return y - Math.Round(y / Math.Tau) * Math.Tau;
            case "CarIdxEstTime" when b < a:
                return a;
            default:
                return a + (b - a) * f;
        }
    }
}
