using System.Globalization;
using evneRix.Commentary;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Events;
using evneRix.Speech;
using evneRix.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;
using static evneRix.Events.RaceEventType;

namespace evneRix.Tests;

/// <summary>Instant replays, the highlight queue and the jump to the race start, on the host as Program builds it
/// (services started one by one) and the sample race the iRacing stand-in plays.</summary>
[Collection("Sim")] // the iRacing stand-in takes its recording and speed from the environment
public sealed class ReplayTests(OpenAiStandIn chat) : IClassFixture<OpenAiStandIn>, IAsyncLifetime
{
    WebApplication? _app;
    WebApplication App => _app ??= Program.Build([$"--Dashboard:Url=http://127.0.0.1:{HostFixture.FreePort()}",
        $"--AzureOpenAI:Endpoint={chat.Url}", "--AzureOpenAI:ApiKey=test"], new UiLogSink());
    T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();
    RaceState State => Get<RaceState>();
    CommentaryService Commentary => Get<CommentaryService>();
    ReplayController Replay => Get<ReplayController>();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_app is null) return;
        await Get<IRacingService>().StopAsync(default);
        await Get<SpeechService>().StopAsync(default);
        await App.DisposeAsync();
        Environment.SetEnvironmentVariable("IRSDK_SPEED", null);
    }

    static void Speed(double x) => Environment.SetEnvironmentVariable("IRSDK_SPEED", x.ToString(CultureInfo.InvariantCulture));

    /// <summary>Plays the sample race from its start at <paramref name="speed"/>× until the live picture passes
    /// <paramref name="raceTime"/> seconds of the race session.</summary>
    async Task<RaceSnapshot> Play(double speed, double raceTime)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "recordings"))) root = root.Parent!;
        Speed(speed);
        Environment.SetEnvironmentVariable("IRSDK_RECORDING", Path.Combine(root.FullName, "stubs", "recordings", "sample"));
        await Get<IRacingService>().StartAsync(default);
        Environment.SetEnvironmentVariable("IRSDK_RECORDING", null);
        await Until(() => State.Latest is { SessionNum: 1 } s && s.SessionTime >= raceTime, 60);
        return State.Latest!;
    }

    static async Task Until(Func<bool> done, double seconds)
    {
        for (var stop = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < stop, "timed out");
    }

    static RaceEvent Clip(RaceEventType type, int car, int other, double at, double age = 5, double interest = 50) =>
        new(type, 8, $"{type} {car}", car, other, at, Replayable: true, Pinpointed: true, Interest: interest) { CreatedAt = DateTime.UtcNow.AddSeconds(-age) };

    IReadOnlyList<ReplayQueueInfo> Queue()
    {
        Commentary.PublishReplayQueue();
        return Get<BroadcastStatus>().ReplayQueue;
    }

    [Fact]
    public async Task A_crash_not_seen_live_is_replayed_with_its_caption_and_line_then_the_picture_returns_to_live()
    {
        await Get<SpeechService>().StartAsync(default);
        var live = await Play(20, 122); // Tyler Brooks (car 6, #31) crashed at about 120 s
        Commentary.QueueReplay(new RaceEvent(Crash, 9, "Tyler Brooks spins running P7!", 6, -1, 120, Replayable: true, Pinpointed: true));
        List<CommentaryService.ReplayItem>? due = null;
        await Until(() => (due = Commentary.ReplaysDue()) is not null, 30); // held through the opening minute, then due
        Speed(1); // 4x once the lead-in is checked

        var playing = Commentary.PlayReplaysAsync(due!, default);
        await Until(() => State.InstantReplay && State.Latest!.CamCarIdx == 6, 10);
        var desk = Get<DashboardViewBuilder>().Build();
        Assert.Equal((true, "#31 Brooks", "Crash", $"Lap {live.Cars.First(c => c.CarIdx == 6).Lap}", 1.0),
            (desk.InstantReplay, desk.ReplayCaption, desk.ReplayTitle, desk.ReplayLap, desk.ReplaySpeed));
        Assert.InRange(State.Latest!.ViewTime, 109, 116); // the league's 10 s lead-in before the moment
        Speed(4);
        Assert.True(Replay.Busy);
        await Until(() => Replay.Speed == 0.5, 20); // slowed through the moment
        await playing;

        Assert.Contains(Get<BroadcastStatus>().Lines, l => l.Text.Contains("Instant replay") && l.Text.Contains("Tyler Brooks"));
        Assert.Equal((false, false, null, null, "Back to live"), (State.InstantReplay, Replay.Busy, Replay.Caption, Replay.Speed, Replay.Status));
        await Until(() => State.Latest!.ViewTime > live.SessionTime + 30, 5);
        Assert.Empty(Queue());
    }

    [Fact]
    public async Task Jump_to_race_start_lands_the_playback_just_before_the_green_flag()
    {
        await Play(20, 130); // green at 75 s; live past 120 s, so the jump waits for its seek to the session start
        Speed(1);
        // Where the playback stood when it was declared rolling (it rolls on at 1x from there), read as
        // the sim publishes it rather than when this test's polling gets a thread.
        RaceSnapshot landed = null!;
        void Watch(RaceSnapshot s) { if (Replay.Status != "Rolling from the race start") landed = s; else State.SnapshotUpdated -= Watch; }
        State.SnapshotUpdated += Watch;
        Replay.JumpToRaceStart();
        Assert.True(Replay.Busy);
        await Until(() => !Replay.Busy, 30);

        Assert.Equal("Rolling from the race start", Replay.Status);
        Assert.Equal((1, 3), (landed.SessionNum, landed.SessionState)); // still the parade lap
        Assert.InRange(landed.SessionTime, 60, 75);
        Assert.False(State.ReplaySeeking);
    }

    [Fact]
    public void Nearby_moments_of_the_same_cars_merge_a_pass_is_shown_once_and_three_clips_wait_at_most()
    {
        Commentary.QueueReplay(Clip(Crash, 1, 2, 100));
        Commentary.QueueReplay(Clip(Crash, 3, 2, 105));     // within 8 s and sharing car 2: the same clip
        Commentary.QueueReplay(Clip(Overtake, 4, 5, 200));
        Commentary.QueueReplay(Clip(Overtake, 5, 4, 300));  // the same two passing again
        Commentary.QueueReplay(Clip(OffTrack, 6, -1, 400, interest: 10));
        Commentary.QueueReplay(Clip(Crash, 7, -1, 500));    // a fourth clip: the least interesting goes
        Commentary.QueueReplay(Clip(Crash, 8, -1, 600) with { Replayable = false });

        Assert.Equal([[1, 2, 3], [4, 5], [7]], Queue().Select(q => q.Cars.Order().ToArray()));
    }

    [Fact]
    public void Clips_wait_while_fresh_or_uncalled_holds_delay_or_clear_them_and_they_expire()
    {
        var status = Get<BroadcastStatus>();
        var league = Get<IOptions<LeagueOptions>>().Value;
        var called = Clip(Crash, 2, -1, 200);
        Commentary._pending.Add(called);
        void QueueAll()
        {
            foreach (var e in new[] { Clip(Crash, 1, -1, 100, age: 2), called, Clip(Overtake, 3, 4, 300, age: 61), Clip(Crash, 5, -1, 400, age: 61) })
                Commentary.QueueReplay(e);
        }

        QueueAll();
        status.Drafting = [9];
        Assert.Null(Commentary.ReplaysDue());
        Queue();
        Assert.Equal("waiting for commentary to finish", status.ReplayHold);
        status.Drafting = [];
        // A pass lasts a minute; a crash must be shown and waits two.
        Assert.Equal(5, Assert.Single(Commentary.ReplaysDue()!).First.CarIdx);
        Assert.Equal(["just happened", "waiting to be called live", null], Queue().Select(q => q.Wait));

        foreach (var (hold, set, reset) in new (string, Action, Action)[]
                 {
                     ("camera pinned by operator", () => status.PinnedCarIdx = 1, () => status.PinnedCarIdx = -1),
                     ("instant replays are off", () => league.InstantReplays = false, () => league.InstantReplays = true),
                     ("race is over", () => State.ResultsIn = true, () => State.ResultsIn = false),
                 })
        {
            QueueAll();
            set();
            Queue();
            Assert.Equal(hold, status.ReplayHold);
            Assert.Null(Commentary.ReplaysDue());
            Assert.Empty(Queue());
            reset();
        }
    }
}
