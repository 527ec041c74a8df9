/*
 * Checks RaceEventDetector through the host Program.Build wires, reading what it puts on
 * RaceEventBus. The first test replays a recorded race through Sim at double speed and checks the
 * bus history, the storylines and the dashboard. The rest build snapshots by hand with Car and
 * Step. Step publishes each snapshot to RaceState, runs Detect against the one before and returns
 * only the events that step added. _prev, _pace and _weather carry over between steps within a
 * test, and the Sim collection keeps these tests from running in parallel with the others in it.
 */
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Events;
using evneRix.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace evneRix.Tests;

/// <summary>RaceEventDetector as Program wires it (with the real RaceState, RaceEventBus and InterestScorer).</summary>
[Collection("Sim")]
public sealed class EventTests : IAsyncLifetime
{
    readonly WebApplication _app = Program.Build([$"--Dashboard:Url=http://127.0.0.1:{HostFixture.FreePort()}",
        "--AzureOpenAI:Endpoint=http://127.0.0.1:9", "--AzureOpenAI:ApiKey=test"], new UiLogSink());
    T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => _app.DisposeAsync().AsTask();
    RaceState State => Get<RaceState>();
    /// <summary>
    /// Index 0 is unused, so Names[i] is the name of car i.
    /// </summary>
    static readonly string[] Names = ["", "Ann", "Bob", "Cy", "Dee"];

    [Fact]
    public async Task A_recorded_race_puts_its_moments_on_the_bus_and_the_desk()
    {
        // Four cars on a 1 km track at 50 m/s, three laps: 8 s on the grid (s < 3), a parade behind the pace car, green at
        // s = 12; Cy passes Bob for P2 at about s = 16 and Ann for the lead at about s = 22; Dee stops in the pits from 28 to 32
        // (after the lead change is confirmed, 4 s after the pass).
        const double green = 12;
        // Laps run by car k (0 is Ann): the grid starts at -0.15 and staggers cars by 0.01 lap.
        // From s = 3 the parade creeps 0.02 lap a second, and the 0.18 at green is 9 s of that;
        // racing then adds 0.05 lap a second. Cy (k = 2) starts 0.01 lap behind Bob and 0.02
        // behind Ann and gains 0.005 lap a second for 3 s from s = 14 and 4 s from s = 20, drawing
        // level with Bob at s = 16. Dee (k = 3) loses 0.025 lap a second from 28 to 32, 0.1 lap in
        // all.
        double Dist(int k, double s) => -0.15 - 0.01 * k + (s < 3 ? 0 : s < green ? 0.02 * (s - 3) : 0.18 + 0.05 * (s - green))
            + (k == 2 ? 0.005 * Math.Clamp(s - 14, 0, 3) + 0.005 * Math.Clamp(s - 20, 0, 4) : 0) - (k == 3 ? 0.025 * Math.Clamp(s - 28, 0, 4) : 0);
        // Recording time runs 5 s ahead of s, so every frame before t = 8 is the grid. The state
        // goes 1, 3, then 4, and turns 5 once the last car has 3.02 laps. The flags go from none
        // to 0x200 in the parade, then 4 while the leader has under 2 laps, 6 from 2 and 1 from 3.
        Dictionary<string, double[]> Frame(double t)
        {
            var s = t - 5;
            var d = Enumerable.Range(0, 4).Select(k => Dist(k, s)).ToArray();
            var lead = d.Max();
            var state = s < 3 ? 1 : s < green ? 3 : d.Min() < 3.02 ? 4 : 5;
            uint flags = s < 3 ? 0 : s < green ? 0x200u : lead >= 3 ? 1u : lead >= 2 ? 6u : 4u;
            var pit = s is >= 28 and < 32;
            // Before racing, positions are grid order; after that each car's position is one more
            // than the number of cars ahead of it. Dee is in the pit on surface 1 from s = 28 to
            // 32. A gap is given only while racing, at 20 s per lap behind, which is a 1 km lap at
            // 50 m/s.
            var cars = d.Select((x, k) => new Sim.Car(x, (state < 4 ? k : d.Count(o => o > x)) + 1, Pit: k == 3 && pit,
                Surface: k == 3 && pit ? 1 : 3, Gap: state == 4 ? (float)((lead - x) * 20) : 0));
            // The pace car comes first in the list at -0.12 and moves with the parade until green.
            // It is in the pit on surface 1 from s = 9, 3 s before green.
            return Sim.Frame(0, t, state, flags, [new(-0.12 + (s < 3 ? 0 : 0.02 * (Math.Min(s, green) - 3)), Pit: s >= 9, Surface: s >= 9 ? 1 : 3), .. cars]);
        }
        // The qualifying order puts Ann on pole and the others behind her in car order.
        var info = Sim.Info(Sim.Session(0, "Race", "3 laps", Sim.Positions("QualifyPositions", (1, 20f, 0), (2, 20.1f, 0), (3, 20.2f, 0), (4, 20.3f, 0))),
            Sim.Driver(1, "Ann"), Sim.Driver(2, "Bob"), Sim.Driver(3, "Cy"), Sim.Driver(4, "Dee"));

        // 2x: the detector samples every 250 ms, and the pace car is off for only 3 s before the green.
        await Sim.PlayAsync(_app.Services, Sim.Save([info], Enumerable.Range(0, 850).Select(i => Frame(i / 10.0))), 2, Get<RaceEventDetector>());

        // 850 frames 0.1 s apart make an 85 s recording. Each expected event is searched for only
        // after the previous match, so they must appear in this order, though other events may
        // come between; on failure the message names the last event matched.
        var history = Get<RaceEventBus>().History;
        var next = 0;
        foreach (var (type, text) in new[] { (RaceEventType.Flag, "One lap to green!"), (RaceEventType.ParadeLap, "Ann leading them away from pole"),
                     (RaceEventType.PaceCar, "pulls off into the pit lane"), (RaceEventType.RaceStart, "Ann leads the field"),
                     (RaceEventType.Overtake, "Cy passes Bob for P2"), (RaceEventType.LeaderChange, "Cy takes the lead from Ann"),
                     (RaceEventType.PitIn, "Dee heads into the pits"), (RaceEventType.PitOut, "Dee rejoins from the pits"),
                     (RaceEventType.FinalLap, "White flag"), (RaceEventType.Finish, "Cy crosses the line to win"),
                     (RaceEventType.FinishLine, "Ann crosses the finish line to take P2"), (RaceEventType.FinishLine, "Bob crosses the finish line to take P3"),
                     (RaceEventType.FinishLine, "Dee crosses the finish line to take P4"),
                     (RaceEventType.RaceSummary, "final results: P1 Cy, P2 Ann, P3 Bob, P4 Dee") })
        {
            var at = history.Skip(next).ToList().FindIndex(e => e.Type == type && e.Description.Contains(text));
            Assert.True(at >= 0, $"no [{type}] {text} after {history[Math.Max(0, next - 1)].Description}");
            next += at + 1;
        }
        Assert.All(history.Where(e => e.Type is RaceEventType.Overtake or RaceEventType.LeaderChange && e.Description.StartsWith("Cy ")),
            e => Assert.True(e.Interest > 40, e.Description)); // scored by who, where in the field and how close the flag
        Assert.Contains(State.Storylines, s => s.Kind == "lead");
        // The dashboard lists the newest 25 history entries, newest first, and the race summary
        // must be the newest event of all.
        var desk = Get<DashboardViewBuilder>().Build().Events;
        Assert.Equal(history.Reverse().Take(25).Select(e => e.Description), desk.Select(e => e.Description));
        Assert.Equal(nameof(RaceEventType.RaceSummary), desk[0].Type);
    }

    /// <summary>
    /// Carried from step to step: the snapshot Detect compares against, and the pace car and
    /// weather attached to every snapshot Step builds until a test replaces them.
    /// </summary>
    RaceSnapshot? _prev;
    PaceCarState? _pace;
    Conditions? _weather;

    void Setup(string session = "Race")
    {
        State.SessionType = session;
        State.TrackLengthMeters = 1000;
        State.Drivers = Enumerable.Range(1, 4).ToDictionary(i => i, i => new DriverInfo(i, Names[i], $"{i}", i, "", "MX-5", false, false));
    }

    /// <summary>A car <paramref name="dist"/> laps into the race; gaps to the leader come from a 25 s lap.</summary>
    static CarState Car(int idx, int pos, double dist, bool pit = false, int surface = 3, float best = 0) =>
        new(idx, pos, (int)Math.Floor(dist) + 1, (int)Math.Floor(dist), (float)(dist - Math.Floor(dist)), pit, 0, surface, pos, 0, best);

    /// <summary>Publishes the moment and detects against the one before; the events it put on the bus.</summary>
    List<RaceEvent> Step(double t, int state, uint flags, params CarState[] cars)
    {
        // The gap is the fraction of a lap behind the leader times 25 s, and % 1 drops whole laps.
        // In the battle test Cy, 1.09 laps down, shows 0.09 × 25 = 2.25 s, 0.25 s behind Dee at
        // 0.08 lap (2 s). The first step of a test has no previous snapshot and only publishes.
        var lead = cars.Max(c => c.TotalDistance);
        var cur = new RaceSnapshot(DateTime.UtcNow, t, 1, state, flags, 10, -1,
            cars.Select(c => c with { GapToLeader = (float)((lead - c.TotalDistance) % 1 * 25) }).ToList(), PaceCar: _pace, Weather: _weather);
        var bus = Get<RaceEventBus>();
        var before = bus.History.Count;
        State.Publish(cur);
        if (_prev is { } prev) Get<RaceEventDetector>().Detect(prev, cur);
        _prev = cur;
        return bus.History.Skip(before).ToList();
    }

    static string[] Said(IEnumerable<RaceEvent> events, params RaceEventType[] types) =>
        events.Where(e => types.Contains(e.Type)).Select(e => $"[{e.Type}] {e.Description}").ToArray();

    /// <summary>
    /// Everyone runs 0.04 lap a second. Cy passes Bob at 0.5 and is called at once. He takes the
    /// lead at 1, loses it at 1.5 and retakes it at 2, so 5.5 is only 3.5 s on and the LeaderChange
    /// comes at 6.5. When time jumps back from 7 to 1, Ann is taken as leader silently, and Cy's
    /// lead from 1.5 is called at 5.5, exactly 4 s later.
    /// </summary>
    [Fact]
    public void A_pass_is_called_at_once_but_a_new_leader_only_after_holding_the_lead_four_seconds()
    {
        Setup();
        double D(double t) => 5.5 + 0.04 * t;
        var said = new List<RaceEvent>();
        void At(double t, params (int Car, double Behind)[] order) =>
            said.AddRange(Step(t, 4, 4, order.Select((c, i) => Car(c.Car, i + 1, D(t) - c.Behind)).ToArray()));

        At(0, (1, 0), (2, .004), (3, .008));
        At(0.5, (1, 0), (3, .005), (2, .006));
        Assert.StartsWith("[Overtake] Cy passes Bob for P2", Assert.Single(Said(said, RaceEventType.Overtake, RaceEventType.LeaderChange)));
        At(1, (3, 0), (1, .001), (2, .006)); // into the lead: not an overtake
        At(1.5, (1, 0), (3, .001), (2, .006)); // and straight back
        At(2, (3, 0), (1, .001), (2, .006));
        At(5.5, (3, 0), (1, .001), (2, .006));
        Assert.Single(Said(said, RaceEventType.Overtake, RaceEventType.LeaderChange));
        At(6.5, (3, 0), (1, .001), (2, .006));
        Assert.StartsWith("[LeaderChange] Cy takes the lead from Ann", Said(said, RaceEventType.LeaderChange).Single());
        At(7, (1, 0), (3, .001), (2, .006)); // Ann leads as the replay jumps back
        At(1, (1, 0), (3, .001), (2, .006)); // taken as the leader, not called
        At(1.5, (3, 0), (1, .001), (2, .006));
        At(5.5, (3, 0), (1, .001), (2, .006));
        Assert.StartsWith("[LeaderChange] Cy takes the lead from Ann", Said(said, RaceEventType.LeaderChange).Last());
        Assert.Equal(2, Said(said, RaceEventType.LeaderChange).Length);
    }

    [Fact]
    public void A_battle_is_two_cars_on_the_same_lap_within_the_gap_for_three_seconds_called_once()
    {
        // Bob is 0.02 lap (0.5 s) behind Ann and Dee 0.08 lap (2 s). Cy, by gap only 0.25 s behind
        // Dee, is a whole lap down. In 0.5 s steps the battle may not be called before t = 3 and
        // must be called exactly once by t = 6.
        Setup();
        var said = new List<RaceEvent>();
        // Ann leads Bob by 0.5 s; Dee runs 1.5 s behind Bob, with Cy a lap down 0.25 s behind her.
        for (var t = 0.0; t <= 6; t += 0.5)
        {
            var d = 5.5 + 0.04 * t;
            said.AddRange(Step(t, 4, 4, Car(1, 1, d), Car(2, 2, d - 0.02), Car(4, 3, d - 0.08), Car(3, 4, d - 1.09)));
            if (t < 3) Assert.Empty(Said(said, RaceEventType.Battle));
        }
        Assert.StartsWith("[Battle] Bob is 0.5s", Assert.Single(Said(said, RaceEventType.Battle)));
        Assert.Contains("behind Ann fighting for P1", said.Single(e => e.Type == RaceEventType.Battle).Description);
    }

    [Fact]
    public void An_off_and_a_car_stopping_from_speed_are_called_but_a_crawl_to_a_halt_is_not()
    {
        Setup();
        var said = new List<RaceEvent>();
        for (var t = 0.0; t <= 20; t += 0.5)
        {
            // The division by 1000 turns metres into laps: from 40 m/s at 8 m/s², Bob covers 40b -
            // 4b² metres, 100 m by the time he stops at b = 5. Ann runs on surface 0 from t = 2.
            var braked = Math.Clamp(t - 4, 0, 5); // Bob brakes at 8 m/s² from 4 s and stands still from 9 s
            said.AddRange(Step(t, 4, 4, Car(1, 1, 5.9 + 0.04 * t, surface: t >= 2 ? 0 : 3), Car(4, 2, 5.5 + 0.04 * t),
                Car(2, 3, 5.3 + 0.04 * Math.Min(t, 4) + (40 * braked - 4 * braked * braked) / 1000),
                Car(3, 4, 5.1 + 0.005 * Math.Min(t, 4) / 0.5))); // Cy never above 10 m/s, still from 4 s
        }
        // Only the text before " (" is compared, and the slow stop by Cy must raise neither a
        // Stopped nor a Crash call.
        Assert.Equal(new[] { "[OffTrack] Ann goes off track running P1!", "[Stopped] Bob has stopped out on the circuit! Running P3" },
            Said(said, RaceEventType.OffTrack, RaceEventType.Stopped, RaceEventType.Crash).Select(s => s.Split(" (")[0]));
    }

    [Fact]
    public void Flags_and_the_pace_car_are_called_on_their_rising_edge()
    {
        Setup();
        var field = new[] { Car(1, 1, -0.1), Car(2, 2, -0.12) };
        var said = new List<RaceEvent>();
        void At(double t, int state, uint flags, bool paceOnTrack)
        {
            // A pace car on track has surface 3; one off it has surface 1 and its second argument
            // set.
            _pace = new PaceCarState(0, !paceOnTrack, paceOnTrack ? 3 : 1, 0.5f);
            said.AddRange(Step(t, state, flags, field));
        }

        // Each flag is called when it appears, not while it stays set. The caution set from 10 to
        // 101 is called only at 10, and green returning at 102 is called once though it stays set
        // to 104. The pace car leaving at 50, 47 s after the green at 3, is no restart, but
        // leaving at 101 after coming back at 100 is. In qualifying the chequered flag gives the
        // plain end-of-session call.
        At(0, 3, 0, true);
        At(1, 3, 0x200, true);
        At(2, 3, 0x200, false); // pulls off before the start
        At(3, 4, 0x4, false); // the start: its green flag isn't called twice
        At(10, 4, 0x4000 | 0x8000, false);
        At(20, 4, 0x4000, true);
        At(50, 4, 0x4000, false); // within 90 s of the start: not a restart
        At(100, 4, 0x4000, true);
        At(101, 4, 0x4000, false);
        At(102, 4, 0x4, false);
        At(103, 4, 0x4 | 0x8, false);
        At(104, 4, 0x4 | 0x2, false);
        At(110, 4, 0x1, false); // a race's chequered flag goes to the winner, not the flags
        State.SessionType = "Qualify";
        At(111, 4, 0, false);
        At(112, 4, 0x1, false);
        Assert.Equal(new[] { "[Flag] One lap to green!",
            "[PaceCar] The pace car pulls off into the pit lane - the field is about to be released for the start!",
            "[RaceStart] Green flag! Ann leads the field across the start line and the race is underway!",
            "[Flag] Full course caution is out!",
            "[PaceCar] The pace car peels off into the pits - we're about to go back to green!",
            "[Flag] Green flag!", "[Flag] Local yellow flag.", "[FinalLap] White flag - final lap!",
            "[Finish] Checkered flag! Ann crosses the line to win the race!", "[Finish] Checkered flag - the session is over." }, Said(said,
            RaceEventType.Flag, RaceEventType.PaceCar, RaceEventType.RaceStart, RaceEventType.FinalLap, RaceEventType.Finish));
    }

    /// <summary>
    /// The first live reading, 30 at t = 10, is the baseline. 31 is only a degree up and is not
    /// called, and 34 is called as 4 degrees hotter than that baseline, not 3 hotter than the 31
    /// before it.
    /// </summary>
    [Fact]
    public void The_track_temperature_is_called_in_steps_against_the_first_reading_with_live_temperatures()
    {
        Setup();
        var said = new List<RaceEvent>();
        void At(double t, float track)
        {
            _weather = new Conditions(track == 0 ? 0 : 20, track, 1, 0, 1, 0, false, 0.5f);
            said.AddRange(Step(t, 4, 4, Car(1, 1, 1 + t / 25), Car(2, 2, 0.9 + t / 25)));
        }

        At(0, 0); // no live temperatures yet
        At(1, 0);
        At(10, 30);
        At(200, 31); // a degree: not called
        At(400, 34);
        Assert.Equal(new[] { "[Weather] The track temperature has climbed to 34°C, 4 degrees hotter than at the start of the session. A hotter track usually means less grip." },
            Said(said, RaceEventType.Weather));
    }

    /// <summary>
    /// The positions passed to Car stay 1 to 4, so the order comes from the crossings. At t = 1 Ann
    /// passes 5 laps and wins, while Dee passes 4, a lap down. Bob reaches 5 at t = 5 and Cy at t =
    /// 8. Dee crossed first but is placed P4 behind them, and the summary appears only at 8 when
    /// all four are in.
    /// </summary>
    [Fact]
    public void Finishers_are_placed_by_laps_then_order_across_the_line_and_the_summary_waits_for_all()
    {
        Setup();
        var said = new List<RaceEvent>();
        void At(double t, uint flags, double ann, double bob, double cy, double dee) =>
            said.AddRange(Step(t, 4, flags, Car(1, 1, ann), Car(2, 2, bob), Car(3, 3, cy), Car(4, 4, dee)));

        At(0, 4, 4.98, 4.90, 4.80, 3.99); // Dee is a lap down
        At(1, 1, 5.01, 4.93, 4.84, 4.01); // Ann wins; Dee takes the flag a lap down
        At(4, 1, 5.02, 4.99, 4.90, 4.10);
        Assert.DoesNotContain(said, e => e.Type == RaceEventType.RaceSummary);
        At(5, 1, 5.05, 5.01, 4.95, 4.15);
        At(8, 1, 5.10, 5.06, 5.01, 4.20);
        Assert.Equal(new[] { "[Finish] Checkered flag! Ann crosses the line to win the race!",
            "[FinishLine] Dee crosses the finish line to take P4", "[FinishLine] Bob crosses the finish line to take P2 - a podium finish!",
            "[FinishLine] Cy crosses the finish line to take P3 - a podium finish!" }, Said(said, RaceEventType.Finish, RaceEventType.FinishLine));
        Assert.StartsWith("Everyone is home - final results: P1 Ann, P2 Bob, P3 Cy, P4 Dee", said.Single(e => e.Type == RaceEventType.RaceSummary).Description);
        Assert.Equal(new[] { 1, 2, 3, 4 }, State.Finished.OrderBy(kv => kv.Key).Select(kv => kv.Value));
    }

    /// <summary>
    /// Ann and Cy run 0.04 lap a second while Bob and Dee stand still, and every car is given
    /// position 0. Best times change one car per step until 2.5, when all four change at once. Ann
    /// crosses the line at t = 0.5 (0.98 + 0.02) and Cy at 1.5 (0.94 + 0.06); those crossings start
    /// the laps that the run-kind checks below time.
    /// </summary>
    [Fact]
    public void Qualifying_calls_new_times_by_what_they_change_offs_on_flying_laps_and_tells_flying_laps_from_slow_ones()
    {
        Setup("Qualify");
        var said = new List<RaceEvent>();
        void At(double t, float ann, float bob, float cy, float dee) => said.AddRange(Step(t, 4, 4,
            Car(1, 0, 0.98 + 0.04 * t, best: ann), Car(2, 0, 0.5, best: bob), Car(3, 0, 0.94 + 0.04 * t, best: cy), Car(4, 0, 0.3, best: dee)));

        At(0, 0, 0, 0, 0);
        At(0.5, 25f, 0, 0, 0);
        At(1, 25f, 24.9f, 0, 0);
        At(1.5, 25f, 24.9f, 25.5f, 0);
        At(2, 25f, 24.9f, 25.05f, 0);
        At(2.5, 24.8f, 24.7f, 24.9f, 25f); // four at once: a bulk timing update, not news
        Assert.Equal(new[] { "Ann sets the first time of the session, a 25.000s, to go top of the order",
            "Bob goes fastest with a 24.900s, taking provisional pole from Ann by 0.100s - less than a tenth in it, really close",
            "Cy gets a first time on the board, a 25.500s, good for provisional P3",
            "Cy improves to a 25.050s but stays P3 - really close: just 0.050s off Ann in P2" },
            said.Where(e => e.Type == RaceEventType.QualifyingChange).Select(e => e.Description));

        At(12, 24.8f, 24.7f, 24.9f, 25f);
        Assert.Equal(QualiRunKind.Flying, State.Quali[1].Kind); // Ann, 11.5 s into a lap at pace
        Assert.StartsWith("[OffTrack] Ann goes off track on a flying lap", Assert.Single(Said(Step(12.5, 4, 4, Car(1, 0, 1.48, surface: 0, best: 24.8f),
            Car(2, 0, 0.5, best: 24.7f), Car(3, 0, 1.44, best: 24.9f), Car(4, 0, 0.3, best: 25f)), RaceEventType.OffTrack)));
        // Its events are not collected, since only Cy's run kind is checked; Cy is set to 0.3 lap
        // into the lap he began at t = 1.5.
        Step(30, 4, 4, Car(1, 0, 1.9, best: 24.8f), Car(2, 0, 0.5, best: 24.7f), Car(3, 0, 1.3, best: 24.9f), Car(4, 0, 0.3, best: 25f));
        Assert.Equal(QualiRunKind.Slow, State.Quali[3].Kind); // Cy, 28.5 s into a lap and not yet a third of the way round
    }
}
