using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Director;
using evneRix.Events;
using evneRix.Speech;
using evneRix.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace evneRix.Tests;

/// <summary>The director as Program wires it (host built, not started), on a four-car race.</summary>
public sealed class CameraDirectorTests(OpenAiStandIn chat) : IClassFixture<OpenAiStandIn>, IAsyncLifetime
{
    /// <summary>
    /// The host is built but never started; the free port keeps each test's dashboard URL apart,
    /// and with the override off the rules alone choose shots.
    /// </summary>
    readonly WebApplication _app = Program.Build([$"--Dashboard:Url=http://127.0.0.1:{HostFixture.FreePort()}",
        $"--AzureOpenAI:Endpoint={chat.Url}", "--AzureOpenAI:ApiKey=test", "--Director:EnableAiOverride=false"], new UiLogSink());
    T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    CameraDirector Director => Get<CameraDirector>();
    RaceState State => Get<RaceState>();
    BroadcastStatus Status => Get<BroadcastStatus>();
    DirectorOptions Options => Get<IOptions<DirectorOptions>>().Value;
    /// <summary>
    /// Base time for every tick: Shown(s) ticks at _t0 plus s seconds, so all minimums, holds and
    /// maximums below are measured from here.
    /// </summary>
    readonly DateTime _t0 = DateTime.UtcNow;

    /// <summary>
    /// Runs before each test; drivers 1 to 4 are keyed by car index, which is what every CarIdx and
    /// FocusCarIdx assertion compares against.
    /// </summary>
    public Task InitializeAsync()
    {
        State.IsConnected = true;
        State.SessionType = "Race";
        State.TrackLengthMeters = 1060;
        State.Drivers = Enumerable.Range(1, 4).ToDictionary(i => i, i => new DriverInfo(i, $"Driver {i}", $"{i}", i, "", "MX-5", false, false));
        State.CameraGroups = [new(1, "Nose"), new(2, "Gearbox"), new(5, "Chase"), new(9, "TV1"), new(11, "Pit Lane"), new(12, "Scenic", true), new(13, "Static")];
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>Cars 1 and 2 fight for the lead; 3 and 4 run alone.</summary>
    void FrontBattle(bool paused = false) => Race(paused, (1, 0f, .50f), (2, .3f, .49f), (3, 15f, .20f), (4, 25f, .05f));

    /// <summary>The leader alone; cars 2 and 3 fight for second.</summary>
    void LonelyLeader() => Race(false, (1, 0f, .50f), (2, 12f, .10f), (3, 12.2f, .09f), (4, 30f, .70f));

    /// <summary>
    /// The tuples come in running order, so position is index + 1. Every car is on lap 5 with 4
    /// done, off pit road and on surface 3, so only gap and lap fraction tell them apart. In
    /// FrontBattle cars 1 and 2 are 0.3 apart while 3 and 4 trail by 15 and 25.
    /// </summary>
    void Race(bool paused, params (int Car, float Gap, float Pct)[] cars) =>
        State.Publish(new RaceSnapshot(DateTime.UtcNow, 600, 0, 4, 0, 10, -1,
            cars.Select((c, i) => new CarState(c.Car, i + 1, 5, 4, c.Pct, false, c.Gap, 3)).ToList(), Paused: paused));

    /// <summary>
    /// One tick at _t0 + seconds, then a check that the shot the status reports and the car
    /// RaceState focuses agree; if the tick left no current shot, the ! dereference throws and the
    /// test fails.
    /// </summary>
    int Shown(double seconds)
    {
        Director.Tick(_t0.AddSeconds(seconds));
        Assert.Equal(Status.CurrentShot!.CarIdx, State.FocusCarIdx);
        return State.FocusCarIdx;
    }

    /// <summary>
    /// Unlike the others, this starts the hosted loop and polls up to 30 times at 100 ms (3 s) for
    /// a first shot, stopping the loop in finally even when none comes. The first candidate must be
    /// the lead pair, and the list must already be sorted by score, highest first.
    /// </summary>
    [Fact]
    public async Task Its_loop_shows_the_battle_for_the_lead_from_the_leader_looking_back()
    {
        FrontBattle();
        await Director.StartAsync(CancellationToken.None);
        try
        {
            for (int i = 0; i < 30 && Status.CurrentShot is null; i++) await Task.Delay(100);
        }
        finally { await Director.StopAsync(CancellationToken.None); }

        var shot = Assert.IsType<ShotInfo>(Status.CurrentShot);
        Assert.Equal((1, "Gearbox", "rules"), (shot.CarIdx, shot.CameraGroup, shot.Source));
        Assert.Equal(1, State.FocusCarIdx);
        Assert.Equal(4, Status.Candidates.Count);
        Assert.Equal((1, 2), (Status.Candidates[0].CarIdx, Status.Candidates[0].OtherCarIdx));
        Assert.Contains("battling Driver 2", Status.Candidates[0].Reason);
        Assert.Equal(Status.Candidates.OrderByDescending(c => c.Score), Status.Candidates);
    }

    /// <summary>
    /// Car 1 is shown at 0. LonelyLeader makes the fight for second the better shot, but the
    /// minimum keeps car 1 through MinShotSeconds - 1. A queued line naming car 1 then holds it
    /// past the minimum. Once Silence clears the speech, the hold lasts PostCommentaryHoldSeconds,
    /// and car 2 takes over just after that.
    /// </summary>
    [Fact]
    public void A_shot_is_kept_for_its_minimum_switched_when_beaten_by_the_margin_and_held_while_talked_about_up_to_its_maximum()
    {
        FrontBattle();
        Assert.Equal(1, Shown(0));
        LonelyLeader();
        Assert.Equal(1, Shown(Options.MinShotSeconds - 1));

        // Beaten, but talked about: held for the line and PostCommentaryHoldSeconds after it.
        var speech = Get<SpeechService>();
        speech.Enqueue(new CommentaryLine("Driver 1 leads on his own", [1]), false);
        var talked = Options.MinShotSeconds + 1;
        Assert.Equal(1, Shown(talked));
        speech.Silence();
        Assert.Equal(1, Shown(talked + Options.PostCommentaryHoldSeconds - 1));
        // Car 2's shot starts here, so the maximum checked below counts from this time.
        var since = talked + Options.PostCommentaryHoldSeconds + 1;
        Assert.Equal(2, Shown(since));

        // Beaten by less than the margin: kept until the maximum. Talk that goes on holds it past
        // the maximum only while a line about it that went on air before then finishes.
        Options.SwitchScoreMargin = 1000;
        // This line is only queued and never marked on air, so by itself it does not carry the
        // shot past the maximum, as the final check shows.
        speech.Enqueue(new CommentaryLine("Driver 2 dives down the inside", [2]), false);
        var onAir = new CommentaryLine("Driver 2 has been on the limit all race", [2]);
        onAir.MarkOnAir();
        Status.Speaking = onAir;
        Assert.Equal(2, Shown(since + Options.MaxShotSeconds - 1));
        Assert.Equal(2, Shown(since + Options.MaxShotSeconds + 1));
        Status.Speaking = null;
        // With nothing on air the maximum applies and the director cuts away; which car it picks
        // is left open.
        Assert.NotEqual(2, Shown(since + Options.MaxShotSeconds + 2));
    }

    [Fact]
    public async Task The_AI_advisor_is_asked_while_talk_holds_the_shot_and_its_answer_taken_when_a_cut_is_allowed()
    {
        FrontBattle();
        Assert.Equal(1, Shown(0));
        (Options.SwitchScoreMargin, Options.EnableAiOverride) = (1000, true);
        LonelyLeader();
        var speech = Get<SpeechService>();
        speech.Enqueue(new CommentaryLine("Driver 1 leads on his own", [1]), false);
        var asked = Options.AiOverrideIntervalSeconds;
        Assert.Equal(1, Shown(asked));
        for (int i = 0; i < 100 && !chat.Log.Any(l => l.Contains("carIdx")); i++) await Task.Delay(100);
        await Task.Delay(1000);
        speech.Silence();

        var shot = Shown(asked + Options.PostCommentaryHoldSeconds + 1);
        Assert.Equal("AI", Status.CurrentShot!.Source);
        // The advisor's pick that the director applied is expected to be the top-scored candidate.
        Assert.Equal(Status.Candidates[0].CarIdx, shot);
    }

    /// <summary>
    /// Car 4's crash becomes a candidate flagged to interrupt, yet car 1 stays until
    /// UrgentMinShotSeconds and only then cuts to car 4 on TV1. The second crash scores more
    /// (interest 150 against 80) but still waits IncidentHoldSeconds from that cut, so car 4 holds
    /// half a second before and car 3 takes over half a second after.
    /// </summary>
    [Fact]
    public void A_crash_cuts_in_after_the_urgent_minimum_and_incidents_and_story_shots_hold()
    {
        FrontBattle();
        Assert.Equal(1, Shown(0));
        var bus = Get<RaceEventBus>();
        bus.Publish(new RaceEvent(RaceEventType.Crash, 8, "Driver 4 spins into the wall", 4, Interest: 80));
        Assert.Equal(1, Shown(Options.UrgentMinShotSeconds - 1));
        Assert.Contains(Status.Candidates, c => c is { CarIdx: 4, Interrupt: true, EventType: RaceEventType.Crash });
        Assert.Equal(4, Shown(Options.UrgentMinShotSeconds + 1));
        Assert.Equal("TV1", Status.CurrentShot!.CameraGroup);

        bus.Publish(new RaceEvent(RaceEventType.Crash, 9, "Driver 3 and Driver 2 collide", 3, 2, Interest: 150));
        var cut = Options.UrgentMinShotSeconds + 1;
        Assert.Equal(4, Shown(cut + Options.IncidentHoldSeconds - 0.5));
        Assert.Equal(3, Shown(cut + Options.IncidentHoldSeconds + 0.5));

        // A story shot cuts at once, onboard, and holds to its end even against the crash.
        var told = cut + Options.IncidentHoldSeconds + 1;
        // The story shot ends 20 s after told, so car 1 is held at told + 19 against the waiting
        // crash, and at told + 21 the shot returns to car 3.
        Status.StoryShot = new StoryShot(1, -1, true, "the leader's comeback", _t0.AddSeconds(told + 20));
        Assert.Equal(1, Shown(told));
        Assert.Equal(("Nose", "story"), (Status.CurrentShot!.CameraGroup, Status.CurrentShot.Source));
        Assert.Equal(1, Shown(told + 19));
        Assert.Equal(3, Shown(told + 21));
    }

    /// <summary>
    /// The pin moves the shot to car 4 one second in, well inside the minimum, and holds it through
    /// three maximums with source operator. After unpinning, an instant replay, a replay seek and a
    /// paused snapshot each leave car 4 on screen at a time far past the maximum. Only a live,
    /// unpaused snapshot lets the rules go back to car 1.
    /// </summary>
    [Fact]
    public void The_pin_holds_the_camera_until_unpinned_and_replays_seeks_and_pauses_freeze_it()
    {
        FrontBattle();
        Assert.Equal(1, Shown(0));
        Status.PinnedCarIdx = 4;
        Assert.Equal(4, Shown(1));
        Assert.Equal(4, Shown(Options.MaxShotSeconds * 3));
        Assert.Equal("operator", Status.CurrentShot!.Source);

        Status.PinnedCarIdx = -1;
        var late = Options.MaxShotSeconds * 4;
        State.InstantReplay = true;
        Assert.Equal(4, Shown(late));
        (State.InstantReplay, State.ReplaySeeking) = (false, true);
        Assert.Equal(4, Shown(late));
        State.ReplaySeeking = false;
        FrontBattle(paused: true);
        Assert.Equal(4, Shown(late));
        FrontBattle();
        Assert.Equal(1, Shown(late));
        Assert.Equal("rules", Status.CurrentShot!.Source);
    }
}
