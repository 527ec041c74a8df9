using System.Collections.Concurrent;
using System.Globalization;
using evneRix.Desktop;
using evneRix.Telemetry;
using IRSDKSharper;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using YamlDotNet.Serialization;

namespace evneRix.Tests;

/// <summary>Tests that set IRSDK_RECORDING or IRSDK_SPEED run on their own, after the rest, so no other host plays their recording.</summary>
[CollectionDefinition("Sim", DisableParallelization = true)]
public sealed class SimCollection;

/// <summary>What the IRSDKSharper stand-in reads: one moment's telemetry, session-info documents, and recordings of both
/// written to a temp folder (format: stubs/IRSDKSharper/Recording.cs).</summary>
internal static class Sim
{
    /// <summary>A car Dist laps from the start line (NaN: not in the world), with iRacing's position and lap times.</summary>
    public readonly record struct Car(double Dist, int Pos = 0, float Last = 0, float Best = 0, bool Pit = false, int Surface = 3, float Gap = 0);

    /// <summary>Telemetry of one moment; cars[i] is CarIdx i (0 is the pace car); the session info is document number <paramref name="session"/>.</summary>
    public static Dictionary<string, double[]> Frame(int session, double t, int state, uint flags, params Car[] cars)
    {
        double[] Of(Func<Car, double> f) => cars.Select(f).ToArray();
        static bool In(Car c) => !double.IsNaN(c.Dist);
        return new()
        {
            ["SessionNum"] = [session], ["SessionTime"] = [t], ["SessionState"] = [state], ["SessionFlags"] = [flags],
            ["SessionLapsRemainEx"] = [32767], ["SessionTimeRemain"] = [604800], ["SessionInfoUpdate"] = [session],
            ["PlayerCarIdx"] = [1], ["IsOnTrack"] = [1], ["Speed"] = [40], ["Yaw"] = [0], ["CamCarIdx"] = [1], ["CamGroupNumber"] = [1],
            ["CarIdxPosition"] = Of(c => c.Pos), ["CarIdxClassPosition"] = Of(c => c.Pos),
            ["CarIdxLap"] = Of(c => In(c) ? Math.Floor(c.Dist) + 1 : -1), ["CarIdxLapCompleted"] = Of(c => In(c) ? Math.Floor(c.Dist) : -1),
            ["CarIdxLapDistPct"] = Of(c => In(c) ? c.Dist - Math.Floor(c.Dist) : -1), ["CarIdxOnPitRoad"] = Of(c => c.Pit ? 1 : 0),
            ["CarIdxTrackSurface"] = Of(c => In(c) ? c.Surface : -1), ["CarIdxF2Time"] = Of(c => c.Gap), ["CarIdxEstTime"] = Of(_ => 0),
            ["CarIdxLastLapTime"] = Of(c => c.Last), ["CarIdxBestLapTime"] = Of(c => c.Best), ["CarIdxSessionFlags"] = Of(_ => 0),
        };
    }

    /// <summary>A session-info document: a 1 km track, the sessions (YAML list items), three camera groups, the pace car and the drivers.</summary>
    public static string Info(string sessions, params string[] drivers) => $$"""
        ---
        WeekendInfo:
         TrackDisplayName: Test Park
         TrackConfigName: Short
         TrackLength: 1.00 km
         TrackID: 7
         SimMode: full
        SessionInfo:
         Sessions:
        {{sessions}}
        CameraInfo:
         Groups:
         - {GroupNum: 1, GroupName: TV1, IsScenic: false}
         - {GroupNum: 2, GroupName: Scenic, IsScenic: true}
         - {GroupNum: 3, GroupName: Static, IsScenic: false}
        DriverInfo:
         PaceCarIdx: 0
         Drivers:
         - {CarIdx: 0, UserName: Pace Car, CarIsPaceCar: 1}
        {{string.Join("\n", drivers)}}
        ...

        """;

    public static string Driver(int idx, string name, int incidents = 0) =>
        $" - {{CarIdx: {idx}, UserName: {name}, CarNumber: \"{idx}\", CarNumberRaw: {idx}, CarClassShortName: MX-5, CarClassColor: \"0xffda59\", " +
        $"CarClassEstLapTime: 25, CurDriverIncidentCount: {incidents}, CarDesignStr: \"1,1f4e9c,ffffff,e30613\"}}";

    /// <summary>A session list item; <paramref name="extra"/> adds keys such as QualifyPositions.</summary>
    public static string Session(int num, string type, string laps, string extra = "") =>
        $" - {{SessionNum: {num}, SessionType: {type}, SessionLaps: {laps}, SessionTime: unlimited{extra}}}";

    public static string Positions(string key, params (int Car, float Time, int Incidents)[] rows) =>
        $", {key}: [{string.Join(", ", rows.Select((r, i) => $"{{Position: {i + 1}, CarIdx: {r.Car}, FastestLap: 1, FastestTime: {r.Time.ToString(CultureInfo.InvariantCulture)}, Incidents: {r.Incidents}}}"))}]";

    public static IRacingSdkSessionInfo Parse(string info) =>
        new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<IRacingSdkSessionInfo>(info);

    /// <summary>Writes NAME.yaml and NAME.csv to a new temp folder and returns NAME (what IRSDK_RECORDING names).</summary>
    public static string Save(IEnumerable<string> infos, IEnumerable<Dictionary<string, double[]>> frames)
    {
        var name = Path.Combine(Directory.CreateTempSubdirectory("evneRix-rec").FullName, "rec");
        File.WriteAllText(name + ".yaml", string.Concat(infos));
        var rows = frames.ToList();
        var vars = rows[0].Keys.ToList();
        File.WriteAllLines(name + ".csv", rows.Select(r => string.Join(",", vars.Select(v => string.Join(" ",
            r[v].Select(x => x.ToString(CultureInfo.InvariantCulture)))))).Prepend(string.Join(",", vars)));
        return name;
    }

    /// <summary>Plays <paramref name="recording"/> through the services' IRacingService (and <paramref name="also"/>) at
    /// <paramref name="speed"/>x until it has disconnected; true once the program has been told to stop.</summary>
    public static async Task<bool> PlayAsync(IServiceProvider services, string recording, int speed, params IHostedService[] also)
    {
        var state = services.GetRequiredService<RaceState>();
        var iracing = services.GetRequiredService<IRacingService>();
        var lifetime = services.GetRequiredService<IHostApplicationLifetime>();
        Environment.SetEnvironmentVariable("IRSDK_RECORDING", recording);
        Environment.SetEnvironmentVariable("IRSDK_SPEED", speed.ToString(CultureInfo.InvariantCulture));
        try
        {
            foreach (var s in also) await s.StartAsync(CancellationToken.None);
            await iracing.StartAsync(CancellationToken.None);
            for (var until = DateTime.UtcNow.AddSeconds(60); !state.IsConnected && DateTime.UtcNow < until;) await Task.Delay(20);
            Assert.True(state.IsConnected);
            while (state.IsConnected) await Task.Delay(50);
            try { await Task.Delay(TimeSpan.FromSeconds(6), lifetime.ApplicationStopping); } catch (OperationCanceledException) { }
            return lifetime.ApplicationStopping.IsCancellationRequested;
        }
        finally
        {
            Environment.SetEnvironmentVariable("IRSDK_RECORDING", null);
            Environment.SetEnvironmentVariable("IRSDK_SPEED", null);
            foreach (var s in also) await s.StopAsync(CancellationToken.None);
            await iracing.StopAsync(CancellationToken.None);
        }
    }
}

/// <summary>IRacingService as Program wires it, on the IRSDKSharper stand-in.</summary>
[Collection("Sim")]
public sealed class TelemetryTests : IAsyncLifetime
{
    readonly List<WebApplication> _apps = [];
    IServiceProvider Services()
    {
        _apps.Add(Program.Build([$"--Dashboard:Url=http://127.0.0.1:{HostFixture.FreePort()}",
            "--AzureOpenAI:Endpoint=http://127.0.0.1:9", "--AzureOpenAI:ApiKey=test"], new UiLogSink()));
        return _apps[^1].Services;
    }

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() { foreach (var app in _apps) await app.DisposeAsync(); }

    static readonly string Sessions = Sim.Session(0, "Lone Qualify", "unlimited") + "\n"
        + Sim.Session(1, "Race", "3 laps", Sim.Positions("QualifyPositions", (1, 25f, 0), (2, 25.2f, 0), (3, 0f, 0)));

    [Fact]
    public async Task A_recorded_session_fills_the_race_state_and_its_end_stops_the_program()
    {
        // Qualifying: cars 1 and 2 set times. Race: they carry them over; car 2 (faster) passes car 1 at 4 s while
        // iRacing's positions stay stale; car 1 laps in 25.1 s; iRacing gives car 3 no lap times at all.
        var quali = Enumerable.Range(1, 10).Select(t => Sim.Frame(0, t, 4, 4, new(double.NaN),
            new(0.2 + 0.04 * t, 1, 25.5f, 25f), new(0.1 + 0.04 * t, 2, 25.2f, 25.2f), new(0.04 * t)));
        var race = Enumerable.Range(0, 57).Select(i => i / 2.0).Select(t => Sim.Frame(1, t, 4, 4, new(double.NaN),
            new(-0.02 + 0.04 * t, 1, t < 25.5 ? 25.5f : 25.1f, t < 25.5 ? 25f : 25.1f), new(-0.04 + 0.045 * t, 2, 25.2f, 25.2f),
            new(-0.06 + 0.04 * t, 3)));
        var infos = new[] { Sim.Driver(1, "Ann One1"), Sim.Driver(2, "Bob Two"), Sim.Driver(3, "Cy Three", 3) };
        var services = Services();
        var state = services.GetRequiredService<RaceState>();
        var snaps = new ConcurrentQueue<RaceSnapshot>();
        state.SnapshotUpdated += snaps.Enqueue;

        Assert.True(await Sim.PlayAsync(services, Sim.Save([Sim.Info(Sessions, infos), Sim.Info(Sessions, infos)],
            quali.Concat(race)), 20));

        Assert.False(state.IsConnected);
        Assert.Equal(("Test Park", "Short", 1000.0), (state.TrackName, state.TrackConfig, state.TrackLengthMeters));
        Assert.Equal(new SessionDef[] { new(0, "Lone Qualify"), new(1, "Race", 3) }, state.Sessions);
        Assert.Equal(new GridSlot[] { new(1, 1, 25f), new(2, 2, 25.2f), new(3, 3, 0f) }, state.Grid);
        Assert.Equal(new[] { "TV1", "Scenic" }, state.CameraGroups.Select(g => g.Name));
        Assert.True(state.CameraGroups[1].IsScenic);
        var ann = state.Drivers[1];
        Assert.Equal(("Ann One", "#ffda59", 0), (ann.Name, ann.ClassColor, ann.Incidents));
        Assert.Equal(new[] { "#1f4e9c", "#ffffff", "#e30613" }, ann.CarColors!);
        Assert.Equal(0, state.Drivers[3].Incidents); // carried in: a baseline, not this session's
        Assert.True(state.Drivers[0].IsPaceCar);

        Assert.All(snaps, s => Assert.Equal(new[] { 1, 2, 3 }, s.Cars.Select(c => c.CarIdx))); // no pace car
        var q = snaps.Last(s => s.SessionNum == 0).Cars;
        Assert.Equal((25.5f, 25f, 1), (q[0].LastLapTime, q[0].BestLapTime, q[0].Position));
        var start = snaps.First(s => s.SessionNum == 1 && s.SessionTime is > 1 and < 3).Cars;
        Assert.Equal(new[] { (1, 0f, 0f), (2, 0f, 0f), (3, 0f, 0f) }, start.Select(c => (c.Position, c.LastLapTime, c.BestLapTime)));
        var passed = snaps.First(s => s.SessionNum == 1 && s.SessionTime > 6).Cars;
        Assert.Equal(new[] { 2, 1, 3 }, passed.Select(c => c.Position)); // ours, though iRacing still says 1, 2, 3
        var end = snaps.Last().Cars;
        Assert.Equal((25.1f, 25.1f), (end[0].LastLapTime, end[0].BestLapTime));
        Assert.Equal(0f, end[1].BestLapTime); // still the one it carried over, but its lap is timed by us at the line
        Assert.InRange(end[1].LastLapTime, 22f, 22.6f); // its 22.2 s lap, to the 0.5 s the recording places the line crossings at
        Assert.InRange(end[2].LastLapTime, 24.9f, 25.1f); // timed by us at the line
    }

    (IRacingService Service, RaceState State) Service()
    {
        var services = Services();
        return (services.GetRequiredService<IRacingService>(), services.GetRequiredService<RaceState>());
    }

    static CarState Feed(IRacingService service, RaceState state, Dictionary<string, double[]> frame, int car = 1)
    {
        service.Sdk.Data.Values = frame;
        service.OnTelemetryData();
        return state.Latest!.Cars.Single(c => c.CarIdx == car);
    }

    [Fact]
    public void Lap_times_carried_into_a_new_session_stay_hidden_until_they_change()
    {
        var (service, state) = Service();
        service.Sdk.Data.Values = Sim.Frame(0, 0, 4, 4);
        service.Sdk.Data.SessionInfo = Sim.Parse(Sim.Info(Sessions, Sim.Driver(1, "Ann")));
        service.OnSessionInfo();
        (float, float) At(int session, float last, float best) =>
            Feed(service, state, Sim.Frame(session, 5, 4, 4, new(double.NaN), new(0.5, 1, last, best))) is var c ? (c.LastLapTime, c.BestLapTime) : default;

        Assert.Equal((25.5f, 25f), At(0, 25.5f, 25f)); // the first session hides nothing
        Assert.Equal((0f, 0f), At(1, 25.5f, 25f));
        Assert.Equal((25.7f, 0f), At(1, 25.7f, 25f));
        Assert.Equal((25.5f, 24.9f), At(1, 25.5f, 24.9f)); // moved on, so 25.5 is a new lap
    }

    [Fact]
    public void Incidents_count_from_a_per_session_baseline_that_results_correct()
    {
        var (service, state) = Service();
        int Incidents(int session, int raw, string results)
        {
            service.Sdk.Data.Values = Sim.Frame(session, 0, 4, 4);
            service.Sdk.Data.SessionInfo = Sim.Parse(Sim.Info(Sim.Session(session, "Race", "3 laps", results), Sim.Driver(1, "Ann", raw)));
            service.OnSessionInfo();
            return state.Drivers[1].Incidents;
        }

        Assert.Equal(0, Incidents(0, 4, "")); // carried in, no results yet: a provisional baseline of 4
        Assert.Equal(2, Incidents(0, 6, Sim.Positions("ResultsPositions", (1, 25f, 2)))); // results say 2: baseline 4 stands corrected
        Assert.Equal(3, Incidents(0, 7, "")); // results gone again: the baseline stands
        Assert.Equal(5, Incidents(0, 7, Sim.Positions("ResultsPositions", (1, 25f, 5)))); // results are a floor
        Assert.Equal(0, Incidents(1, 7, "")); // a new session: a new baseline
    }

    [Fact]
    public void Live_positions_replace_iRacings_only_in_a_green_flag_race()
    {
        var (service, state) = Service();
        service.Sdk.Data.Values = Sim.Frame(1, 0, 4, 4);
        service.Sdk.Data.SessionInfo = Sim.Parse(Sim.Info(Sessions, Sim.Driver(1, "Ann"), Sim.Driver(2, "Bob"), Sim.Driver(3, "Cy")));
        service.OnSessionInfo();
        int[] Positions(int session, int sessionState, params Sim.Car[] cars)
        {
            Feed(service, state, Sim.Frame(session, 10, sessionState, 4, [new(double.NaN), .. cars]));
            return state.Latest!.Cars.Select(c => c.Position).ToArray();
        }

        // Car 2 is a lap up on car 1, car 3 has no position from iRacing yet: it stays unclassified.
        Assert.Equal(new[] { 2, 1, 0 }, Positions(1, 4, new(1.5, 1), new(2.4, 2), new(2.45)));
        Assert.Equal(new[] { 1, 2, 0 }, Positions(1, 5, new(1.6, 1), new(2.5, 2), new(2.55))); // past green: iRacing's
        Assert.Equal(new[] { 1, 2, 0 }, Positions(0, 4, new(0.5, 1), new(1.5, 2), new(1.55))); // not a race: iRacing's
    }

    [Fact]
    public void The_scenic_camera_is_told_by_the_camera_state_or_a_scenic_group()
    {
        var (service, state) = Service();
        service.Sdk.Data.Values = Sim.Frame(0, 0, 4, 4);
        service.Sdk.Data.SessionInfo = Sim.Parse(Sim.Info(Sessions, Sim.Driver(1, "Ann")));
        service.OnSessionInfo();
        bool Scenic(int cameraState, int group)
        {
            var frame = Sim.Frame(0, 1, 4, 4, new(double.NaN), new(0.5, 1));
            (frame["CamCameraState"], frame["CamGroupNumber"]) = ([cameraState], [group]);
            Feed(service, state, frame);
            return state.Latest!.ScenicActive;
        }

        Assert.Equal((true, false, true), (Scenic(0x02, 1), Scenic(0x04, 1), Scenic(0, 2))); // IsScenicActive, not CamToolActive
    }
}
