using evneRix.Commentary;
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Events;
using evneRix.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace evneRix.Tests;

public sealed class CommentaryTests(OpenAiStandIn chat) : IClassFixture<OpenAiStandIn>, IAsyncLifetime
{
    readonly List<WebApplication> _apps = [];
    private IServiceProvider Services(string endpoint = "http://127.0.0.1:9")
    {
        _apps.Add(Program.Build(["--Dashboard:Url=http://127.0.0.1:0",
            $"--AzureOpenAI:Endpoint={endpoint}", "--AzureOpenAI:ApiKey=test", "--League:MinLineGapSeconds=1"], new UiLogSink()));
        return _apps[^1].Services;
    }

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() { foreach (var app in _apps) await app.DisposeAsync(); }

    private CommentaryService Service(out RaceState state)
    {
        var services = Services();
        state = services.GetRequiredService<RaceState>();
        return services.GetRequiredService<CommentaryService>();
    }

    /// <summary>
    /// The snapshot is marked paused, so the Green flag event, allowed to be up to 60 s old, waits,
    /// and after 2 s no line has gone out. The with expression then unpauses a copy of the
    /// snapshot, and the test polls up to 20 s for the line before stopping the service.
    /// </summary>
    [Fact]
    public async Task A_published_event_goes_on_air()
    {
        var services = Services(chat.Url);
        var (commentary, state, status) = (services.GetRequiredService<CommentaryService>(), services.GetRequiredService<RaceState>(),
            services.GetRequiredService<BroadcastStatus>());
        state.IsConnected = true;
        state.Latest = new RaceSnapshot(DateTime.UtcNow, 0, 0, 4, 0, 0, -1, [], Paused: true);
        await commentary.StartAsync(CancellationToken.None);
        services.GetRequiredService<RaceEventBus>().Publish(new RaceEvent(RaceEventType.Flag, 8, "Green flag: the race is on", MaxAgeSeconds: 60));
        await Task.Delay(2000);
        Assert.Empty(status.Lines); // the sim's pause holds it

        state.Latest = state.Latest with { Paused = false };
        for (var stop = DateTime.UtcNow.AddSeconds(20); !status.Lines.Any(l => l.Text.Contains("Green flag")) && DateTime.UtcNow < stop;)
            await Task.Delay(100);
        await commentary.StopAsync(CancellationToken.None);
        // The line must carry both the event's words and racebooth.example, which the event's own
        // description does not contain.
        Assert.Contains(status.Lines, l => l.Text.Contains("Green flag") && l.Text.Contains("racebooth.example"));
    }

    [Fact]
    public void Filters_drop_stale_events_and_over_battles_and_tell_minor_and_off_screen_ones()
    {
        var commentary = Service(out _);
        // Aged backdates CreatedAt by the given seconds; a null maxAge leaves the age limit to the
        // service's own rules.
        RaceEvent Aged(RaceEventType type, double seconds, double? maxAge = null) =>
            new(type, 5, "", 1, MaxAgeSeconds: maxAge) { CreatedAt = DateTime.UtcNow.AddSeconds(-seconds) };

        Assert.False(commentary.IsTooOld(Aged(RaceEventType.Overtake, 1)));
        Assert.True(commentary.IsTooOld(Aged(RaceEventType.Overtake, 6)));      // EventMaxAgeSeconds is 5
        Assert.False(commentary.IsTooOld(Aged(RaceEventType.Overtake, 6, 20))); // its own age wins
        Assert.False(commentary.IsTooOld(Aged(RaceEventType.Stopped, 12)));     // a notable mishap lasts 15 s

        Assert.True(commentary.IsBattleOver(new RaceEvent(RaceEventType.Battle, 5, "", 1, 2))); // no one is still fighting
        Assert.False(commentary.IsBattleOver(new RaceEvent(RaceEventType.Overtake, 5, "", 1, 2)));

        // The second argument decides here: an overtake at 5 is minor and at 9 it is not, while a
        // finish line at 7 or a stop at 5 never is.
        Assert.True(commentary.IsMinor(new RaceEvent(RaceEventType.Overtake, 5, "", 1)));
        Assert.False(commentary.IsMinor(new RaceEvent(RaceEventType.Overtake, 9, "", 1)));
        Assert.False(commentary.IsMinor(new RaceEvent(RaceEventType.FinishLine, 7, "", 1)));
        Assert.False(commentary.IsMinor(new RaceEvent(RaceEventType.Stopped, 5, "", 1)));

        // An overtake may be called off screen only with AllowOffScreen set, while a crash needs
        // no such flag.
        Assert.False(commentary.MayCallOffScreen(new RaceEvent(RaceEventType.Overtake, 8, "", 1)));
        Assert.True(commentary.MayCallOffScreen(new RaceEvent(RaceEventType.Overtake, 8, "", 1, AllowOffScreen: true)));
        Assert.True(commentary.MayCallOffScreen(new RaceEvent(RaceEventType.Crash, 5, "", 1)));
    }

    [Fact]
    public void Finishers_leave_in_finishing_order_not_by_priority()
    {
        var commentary = Service(out var state);
        (state.Finished[1], state.Finished[2], state.Finished[3]) = (4, 2, 5);
        state.ResultsIn = true;
        commentary._pending.AddRange([
            new RaceEvent(RaceEventType.FinishLine, 7, "", 1), new RaceEvent(RaceEventType.Overtake, 9, "", 4),
            new RaceEvent(RaceEventType.FinishLine, 7, "", 3), new RaceEvent(RaceEventType.FinishLine, 8, "", 2)]);

        // Finished maps car index to a finishing value (car 1 to 4, car 2 to 2, car 3 to 5), and
        // the FinishLine events come back sorted by it: cars 2, 1, 3. Car 4's overtake is left out
        // even though its second argument, 9, is the highest.
        Assert.Equal([2, 1, 3], commentary.FinishersInOrder().Select(e => e.CarIdx));
    }
}
