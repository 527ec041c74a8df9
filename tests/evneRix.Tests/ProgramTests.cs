/*
 * Starts the application's real host, built by Program.Build on a free loopback port, and tests it
 * from outside. The xUnit class fixture shares one host across all tests in ProgramTests. One test
 * checks that each listed hosted service is registered exactly once and is the same instance the
 * container resolves directly. It then waits for the first "state" push over SignalR. Another test
 * seeds RaceState and BroadcastStatus and checks which hub commands change them. The last expects
 * Program.Main to return 1 when no keys or hosted settings are supplied.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using evneRix.Commentary;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Director;
using evneRix.Events;
using evneRix.Speech;
using evneRix.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace evneRix.Tests;

/// <summary>The program's own host, started from Program's wiring on a free loopback port.</summary>
public sealed class HostFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// Evaluated once at construction, so InitializeAsync and every test hit the same port.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused port; the listener is released on return, so the
        // port is free but not reserved when the host binds.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        // Command-line style overrides point the dashboard at Url and give OpenAI a loopback
        // endpoint and a dummy key.
        App = Program.Build([$"--Dashboard:Url={Url}", "--AzureOpenAI:Endpoint=http://127.0.0.1:9", "--AzureOpenAI:ApiKey=test"], new UiLogSink());
        await App.StartAsync();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

public sealed class ProgramTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task Start_runs_every_hosted_service_once_and_the_hub_pushes_state()
    {
        var hosted = host.App.Services.GetServices<IHostedService>().ToList();
        foreach (var type in new[] { typeof(IRacingService), typeof(TrackMapService), typeof(RaceEventDetector), typeof(CommentaryService),
                     typeof(SpeechService), typeof(CameraDirector), typeof(DashboardBroadcaster) })
            Assert.Same(host.App.Services.GetRequiredService(type), Assert.Single(hosted, s => s.GetType() == type));

        await using var hub = new HubConnectionBuilder().WithUrl(host.Url + "/hub").Build();
        var state = new TaskCompletionSource<JsonElement>();
        // TrySetResult keeps later state pushes from throwing once the first has completed the
        // task.
        hub.On<JsonElement>("state", s => state.TrySetResult(s));
        await hub.StartAsync();
        Assert.False((await state.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task Hub_commands_change_the_broadcast_status()
    {
        var status = host.App.Services.GetRequiredService<BroadcastStatus>();
        var race = host.App.Services.GetRequiredService<RaceState>();
        // These singletons are shared by the whole fixture, so the changes persist into other
        // tests.
        race.Drivers = new Dictionary<int, DriverInfo> { [3] = new(3, "Ann Driver", "7", 7, "", "GT3", false, false) };
        status.VoiceEnginesAvailable = [VoiceEngine.OpenAI];
        await using var hub = new HubConnectionBuilder().WithUrl(host.Url + "/hub").Build();
        await hub.StartAsync();

        await hub.InvokeAsync("PinCar", 3);
        Assert.Equal(3, status.PinnedCarIdx);
        await hub.InvokeAsync("PinCar", 9); // no such driver: ignored
        Assert.Equal(3, status.PinnedCarIdx);
        await hub.InvokeAsync("Unpin");
        Assert.Equal(-1, status.PinnedCarIdx);

        await hub.InvokeAsync("SetOverlayDebug", false);
        Assert.False(status.OverlayDebug);

        await hub.InvokeAsync("SetVoiceEngine", "AzureSpeech"); // not available: ignored
        Assert.NotEqual(VoiceEngine.AzureSpeech, status.VoiceEngine);
        // The lower-case name still selects OpenAI, so the engine name is matched without regard
        // to case.
        await hub.InvokeAsync("SetVoiceEngine", "openai");
        Assert.Equal(VoiceEngine.OpenAI, status.VoiceEngine);
    }

    [Fact]
    public void Start_with_no_keys_and_no_hosted_settings_refuses_with_exit_code_1()
    {
        // The empty values override any configured API key and service URL.
        Assert.Equal(1, Program.Main([$"--Dashboard:Url=http://127.0.0.1:{HostFixture.FreePort()}", "--AzureOpenAI:ApiKey=", "--Service:ApiUrl="]));
    }
}
