using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using evneRix.Account;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Speech;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace evneRix.Tests;

/// <summary>
/// The voices, on the Azure Speech SDK stand-in (a word takes 60/160 s at rate 1) and the OpenAI
/// stand-in server (a character takes 0.06 s at speed 1). Ann is an Azure Speech voice, Bob an
/// OpenAI one; each has a voice on the other engine too.
/// </summary>
public sealed class SpeechTests(OpenAiStandIn openAi) : IClassFixture<OpenAiStandIn>
{
    /// <summary>
    /// Ann's Rate of "+100%" is why her Azure times are worked out at rate 2. Her OpenAIVoice
    /// "coral" is used only when the desk moves her to OpenAI, and it plays at speed 1 because she
    /// sets no Speed.
    /// </summary>
    static CommentatorOptions Ann() => new() { Name = "Ann", Engine = VoiceEngine.AzureSpeech, Voice = "en-GB-SoniaNeural", Rate = "+100%", OpenAIVoice = "coral" };
    /// <summary>
    /// Bob's Speed of 2 halves his OpenAI times. His AzureVoice is used when the desk moves him to
    /// Azure Speech, at rate 1 because he sets no Rate.
    /// </summary>
    static CommentatorOptions Bob() => new() { Name = "Bob", Engine = VoiceEngine.OpenAI, Voice = "ash", Speed = 2, AzureVoice = "en-US-AndrewNeural" };

    /// <summary>
    /// Counts words split on spaces. "Bob, now on Azure Speech for a while." has 8 words, so 8 × 60
    /// / 160 = 3 s at rate 1.
    /// </summary>
    static double AzureSeconds(string text, double rate = 1) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length * 60 / 160.0 / rate;
    static double OpenAiSeconds(string text, double speed = 1) => text.Length * 0.06 / speed;

    [Fact]
    public async Task Azure_Speech_voice_is_on_air_for_its_audio_length_then_clears()
    {
        await using var program = await ProgramAsync();
        var line = new CommentaryLine("Ann calls it: Smith & Jones side by side <again> into the hairpin", [3], Speaker: "Ann");
        // Speaker and text must both match, so the timer starts on this line's own appearance and
        // stops the moment it leaves the view.
        var seconds = await TimeOnAirAsync(() => program.OnAir() is { Speaking: true, Speaker: "Ann" } air && air.Text == line.Text,
            () => program.Speech.Enqueue(line, interrupt: false));
        AssertAired(seconds, AzureSeconds(line.Text, 2));
        Assert.Null(program.OnAir());
        Assert.NotNull(line.AiredAt);
        Assert.DoesNotContain(openAi.Speech, s => s.Input == line.Text);
    }

    [Fact]
    public async Task OpenAI_voice_is_on_air_for_its_audio_length_then_clears()
    {
        await using var program = await ProgramAsync();
        var line = new CommentaryLine("Bob: what a move by Smith there!", [3], Speaker: "Bob");
        var seconds = await TimeOnAirAsync(() => program.OnAir() is { Speaking: true, Speaker: "Bob" } air && air.Text == line.Text,
            () => program.Speech.Enqueue(line, interrupt: false));
        AssertAired(seconds, OpenAiSeconds(line.Text, 2));
        Assert.Null(program.OnAir());
        Assert.Contains(("ash", line.Text), openAi.Speech);
    }

    [Fact]
    public async Task The_desks_engine_switch_speaks_the_next_line_on_the_other_engine()
    {
        await using var program = await ProgramAsync();
        // Both engines are listed because ProgramAsync configures a Speech key and a Speech:OpenAI
        // endpoint.
        Assert.Equal([VoiceEngine.AzureSpeech, VoiceEngine.OpenAI], program.Status.VoiceEnginesAvailable);

        // The desk switch goes through the hub method, as a connected dashboard would send it. Ann
        // then speaks with her OpenAIVoice.
        await program.Hub.InvokeAsync("SetVoiceEngine", "OpenAI");
        var ann = new CommentaryLine("Ann, now on OpenAI.", [], Speaker: "Ann");
        var seconds = await TimeOnAirAsync(() => program.Status.Speaking == ann, () => program.Speech.Enqueue(ann, false));
        Assert.Contains(("coral", ann.Text), openAi.Speech);
        AssertAired(seconds, OpenAiSeconds(ann.Text));

        await program.Hub.InvokeAsync("SetVoiceEngine", "AzureSpeech");
        var bob = new CommentaryLine("Bob, now on Azure Speech for a while.", [], Speaker: "Bob");
        seconds = await TimeOnAirAsync(() => program.Status.Speaking == bob, () => program.Speech.Enqueue(bob, false));
        Assert.DoesNotContain(openAi.Speech, s => s.Input == bob.Text);
        AssertAired(seconds, AzureSeconds(bob.Text));
    }

    [Fact]
    public void Ssml_carries_the_voice_its_style_and_rate_the_excited_tuning_and_escaped_text()
    {
        // BuildSsml is private and the SDK stand-in reads only voice, rate and text, so the rules are read off its output.
        var build = typeof(SpeechService).GetMethod("BuildSsml", BindingFlags.NonPublic | BindingFlags.Static)!;
        // BuildSsml is called by reflection with the options, the voice name, the text and the
        // excited flag, and its string is parsed as XML.
        XElement Ssml(CommentatorOptions voice, string name, string text, bool excited) => XElement.Parse((string)build.Invoke(null, [voice, name, text, excited])!);
        static string? Attr(XElement ssml, string element, string attribute) =>
            ssml.Descendants().FirstOrDefault(e => e.Name.LocalName == element)?.Attribute(attribute)?.Value;

        var voice = new CommentatorOptions { Style = "cheerful", ExcitedStyle = "excited", Rate = "+8%", ExcitedRate = "+15%" };
        var calm = Ssml(voice, "ar-SA-HamedNeural", "Smith & Jones <side by side> \"again\"", excited: false);
        // The xml:lang is taken from the start of the voice name: "ar-SA-HamedNeural" gives
        // "ar-SA".
        Assert.Equal("ar-SA", calm.Attribute(XNamespace.Xml + "lang")?.Value);
        Assert.Equal("ar-SA-HamedNeural", Attr(calm, "voice", "name"));
        Assert.Equal("cheerful", Attr(calm, "express-as", "style"));
        Assert.Equal("+8%", Attr(calm, "prosody", "rate"));
        // Value joins the text nodes after XML unescaping. Getting the original back shows that &,
        // < and quotes were escaped rather than dropped.
        Assert.Equal("Smith & Jones <side by side> \"again\"", calm.Value.Trim());

        var excited = Ssml(voice, "en-GB-RyanNeural", "Into the lead!", excited: true);
        Assert.Equal(("excited", "+15%"), (Attr(excited, "express-as", "style"), Attr(excited, "prosody", "rate")));
        // No excited tuning: the calm one; no tuning at all: bare text; a name without a language: en-GB.
        var plain = Ssml(new CommentatorOptions { Style = "chat", Rate = "slow" }, "x", "Go!", excited: true);
        Assert.Equal(("chat", "slow"), (Attr(plain, "express-as", "style"), Attr(plain, "prosody", "rate")));
        // A voice name with no language part falls back to en-GB. A quote in it must be escaped
        // inside the attribute and come back unchanged.
        var bare = Ssml(new CommentatorOptions(), "Custom\"Voice", "Go!", excited: true);
        Assert.Equal(("en-GB", "Custom\"Voice"), (bare.Attribute(XNamespace.Xml + "lang")?.Value, Attr(bare, "voice", "name")));
        Assert.DoesNotContain(bare.Descendants(), e => e.Name.LocalName is "prosody" or "express-as");
    }

    [Fact]
    public async Task An_engine_that_cannot_speak_falls_back_to_the_voices_own()
    {
        // Only OpenAI configured: the desk's Azure Speech pick can't speak, so Bob stays on OpenAI.
        var status = new BroadcastStatus { VoiceEngine = VoiceEngine.AzureSpeech };
        // The Azure key is empty and the OpenAI endpoint is set, so only OpenAI comes up, although
        // the status asks for Azure Speech.
        var speech = await StartAsync(status, azure: false, tts: true);
        Assert.Equal([VoiceEngine.OpenAI], status.VoiceEnginesAvailable);
        var bob = new CommentaryLine("Bob stays on OpenAI, at his own speed.", [], Speaker: "Bob");
        var seconds = await TimeOnAirAsync(() => status.Speaking == bob, () => speech.Enqueue(bob, false));
        Assert.Contains(("ash", bob.Text), openAi.Speech);
        // Bob keeps his own speed of 2 on his own engine, so the time is halved.
        AssertAired(seconds, OpenAiSeconds(bob.Text, 2));
        await speech.StopAsync(default);

        // Only Azure Speech configured: the desk's OpenAI pick can't speak, so Ann stays on Azure.
        status = new BroadcastStatus { VoiceEngine = VoiceEngine.OpenAI };
        speech = await StartAsync(status, azure: true, tts: false);
        Assert.Equal([VoiceEngine.AzureSpeech], status.VoiceEnginesAvailable);
        var ann = new CommentaryLine("Ann stays on Azure Speech today.", [], Speaker: "Ann");
        seconds = await TimeOnAirAsync(() => status.Speaking == ann, () => speech.Enqueue(ann, false));
        Assert.DoesNotContain(openAi.Speech, s => s.Input == ann.Text);
        // Ann's +100% rate still applies on her own engine.
        AssertAired(seconds, AzureSeconds(ann.Text, 2));
        await speech.StopAsync(default);

        // Neither: the line still airs, as text on the board.
        status = new BroadcastStatus();
        speech = await StartAsync(status, azure: false, tts: false);
        Assert.Empty(status.VoiceEnginesAvailable);
        var text = new CommentaryLine("Text only.", [], Speaker: "Ann");
        speech.Enqueue(text, false);
        // With no engine the line completes almost at once. It gets an AiredAt, but Speaking is
        // never set.
        await text.Done.WaitAsync(TimeSpan.FromSeconds(2));
        Assert.NotNull(text.AiredAt);
        Assert.Null(status.Speaking);
        await speech.StopAsync(default);
    }

    [Fact]
    public async Task Pronunciations_reach_the_text_sent_to_the_engine()
    {
        // The expected text shows "gt3" matched in any case but "GT34" left alone, and "$1" in a
        // replacement passed through literally. "evnerix.live" also becomes "evnerix dot live"
        // without any entry here.
        var league = new LeagueOptions { Pronunciations = new() { ["GT3"] = "gee tee three", ["Nürburgring"] = "Nuerburg ring", ["A$AP"] = "a $1 ap" } };
        var status = new BroadcastStatus();
        var speech = await StartAsync(status, azure: false, tts: true, league);
        var line = new CommentaryLine("gt3 cars at the Nürburgring, not GT34; A$AP on evnerix.live.", [], Speaker: "Bob");
        speech.Enqueue(line, false);
        await line.Done.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains(("ash", "gee tee three cars at the Nuerburg ring, not GT34; a $1 ap on evnerix dot live."), openAi.Speech);
        await speech.StopAsync(default);
    }

    [Fact]
    public async Task Prepared_and_prefetched_audio_is_fetched_once_ahead_of_its_turn()
    {
        var status = new BroadcastStatus();
        var speech = await StartAsync(status, azure: false, tts: true);
        int Fetches(string text) => openAi.Speech.Count(s => s.Input == text);

        // Warmed from the desk: fetched before it's queued, and not again when it plays.
        speech.Prepare("Warmed from the desk.", "Bob", excited: false);
        // Prepare fetches audio before any line is queued, and the final count shows the queued
        // line reused it.
        await WaitForAsync(() => Fetches("Warmed from the desk.") == 1);
        var warmed = new CommentaryLine("Warmed from the desk.", [], Speaker: "Bob");
        speech.Enqueue(warmed, false);
        await warmed.Done.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(warmed.AiredAt);
        // A script changed after it was warmed is fetched afresh.
        speech.Prepare("Before the blue pencil.", "Bob", excited: false);
        // The text differs from what was prepared, so it needs its own fetch. The unused prepared
        // text still counts once.
        var edited = new CommentaryLine("After the blue pencil.", [], Speaker: "Bob");
        speech.Enqueue(edited, false);
        await edited.Done.WaitAsync(TimeSpan.FromSeconds(10));

        // The next line is fetched while the current one talks, and follows it straight on.
        var first = new CommentaryLine("The first of two lines, talking on for a while yet.", [], Speaker: "Bob");
        var second = new CommentaryLine("Second, fetched early.", [], Speaker: "Bob");
        speech.Enqueue(first, false);
        speech.Enqueue(second, false);
        await first.OnAir;
        // The second line's fetch is seen while the first is still the one speaking.
        await WaitForAsync(() => Fetches(second.Text) == 1);
        Assert.Same(first, status.Speaking);
        await first.Done;
        var gap = Stopwatch.StartNew();
        await second.OnAir.WaitAsync(TimeSpan.FromSeconds(2));
        Assert.InRange(gap.Elapsed.TotalSeconds, 0, 1); // unfetched, it would wait on the stand-in; slack for a loaded machine
        await second.Done.WaitAsync(TimeSpan.FromSeconds(10));

        // Each of the five texts was fetched exactly once: none twice, and none skipped.
        Assert.Equal([1, 1, 1, 1, 1], new[] { warmed.Text, "Before the blue pencil.", edited.Text, first.Text, second.Text }.Select(Fetches));
        await speech.StopAsync(default);
    }

    [Fact]
    public async Task Silence_cuts_the_line_and_drops_what_was_waiting_on_either_engine()
    {
        var status = new BroadcastStatus();
        // With both engines up, the loop checks Ann on Azure Speech and then Bob on OpenAI.
        var speech = await StartAsync(status, azure: true, tts: true);
        foreach (var speaker in new[] { "Ann", "Bob" })
        {
            var talking = new CommentaryLine($"{speaker} has a great deal to say about this, on and on and on and on.", [], Speaker: speaker);
            var waiting = new CommentaryLine($"{speaker} never gets to say this.", [], Speaker: speaker);
            speech.Enqueue(talking, false);
            speech.Enqueue(waiting, false);
            await talking.OnAir.WaitAsync(TimeSpan.FromSeconds(5));
            var cut = Stopwatch.StartNew();
            // Silence has to end the talking line and also finish the waiting one without airing
            // it.
            speech.Silence();
            await talking.Done.WaitAsync(TimeSpan.FromSeconds(2));
            await WaitForAsync(() => !speech.IsBusy && status.Speaking == null);
            Assert.InRange(cut.Elapsed.TotalSeconds, 0, 1); // uncut, it would talk on for 2 s or more
            Assert.True(waiting.Done.IsCompleted);
            // A null AiredAt tells a dropped line apart from one that aired.
            Assert.Null(waiting.AiredAt);
        }
        await speech.StopAsync(default);
    }

    /// <summary>A SpeechService on its own, started with Ann and Bob in the booth and its engines set up.</summary>
    async Task<SpeechService> StartAsync(BroadcastStatus status, bool azure, bool tts, LeagueOptions? league = null)
    {
        // An empty Speech key leaves Azure Speech unconfigured and an empty endpoint leaves OpenAI
        // unconfigured. AccountService runs with hosted set to false.
        var speech = new SpeechService(
            Options.Create(new SpeechOptions { Key = azure ? "test" : "", Commentators = [Ann(), Bob()] }),
            Options.Create(new AzureOpenAiOptions { Endpoint = tts ? openAi.Url : "", ApiKey = "test" }),
            Options.Create(league ?? new LeagueOptions()), status, new AccountService(new ServiceOptions(), hosted: false),
            NullLogger<SpeechService>.Instance);
        await speech.StartAsync(default);
        // ExecuteAsync sets the engines up on its own thread.
        await WaitForAsync(() => status.VoiceEnginesAvailable.Count == (azure ? 1 : 0) + (tts ? 1 : 0));
        // Returned only after the expected number of engines is listed, so a test can enqueue
        // straight away.
        return speech;
    }

    /// <summary>The program itself, with both engines set up against the stand-ins, and a desk connected to its hub.</summary>
    async Task<Booth> ProgramAsync()
    {
        // A fresh free port for each program lets tests in this class run without clashing over
        // the dashboard URL.
        var url = $"http://127.0.0.1:{HostFixture.FreePort()}";
        // Builds the configuration arguments for one booth seat. Arguments ending in "=" carry an
        // empty value and are dropped, so unset options are not passed as empty strings.
        string[] voice(int seat, CommentatorOptions c) => ((string[])
        [
            $"--Speech:Commentators:{seat}:Name={c.Name}", $"--Speech:Commentators:{seat}:Engine={c.Engine}",
            $"--Speech:Commentators:{seat}:Voice={c.Voice}", $"--Speech:Commentators:{seat}:Rate={c.Rate}",
            $"--Speech:Commentators:{seat}:Speed={c.Speed}", $"--Speech:Commentators:{seat}:OpenAIVoice={c.OpenAIVoice}",
            $"--Speech:Commentators:{seat}:AzureVoice={c.AzureVoice}",
        ]).Where(a => !a.EndsWith('=')).ToArray();
        // Text-to-speech on its own connection (Speech:OpenAI), not the chat one (AzureOpenAI, a dead port here).
        var app = Program.Build([$"--Dashboard:Url={url}", "--AzureOpenAI:Endpoint=http://127.0.0.1:9", "--AzureOpenAI:ApiKey=test",
            $"--Speech:OpenAI:Endpoint={openAi.Url}", "--Speech:OpenAI:ApiKey=tts", "--Speech:Key=test", "--Speech:Region=westeurope",
            .. voice(0, Ann()), .. voice(1, Bob())], new UiLogSink());
        await app.StartAsync();
        // The desk connects at /hub on the dashboard URL. That is where SetVoiceEngine is invoked.
        var hub = new HubConnectionBuilder().WithUrl(url + "/hub").Build();
        await hub.StartAsync();
        return new Booth(app, hub);
    }

    /// <summary>
    /// Disposing closes the hub connection first, while the app is still serving it, and then stops
    /// the app.
    /// </summary>
    sealed record Booth(WebApplication App, HubConnection Hub) : IAsyncDisposable
    {
        public SpeechService Speech => App.Services.GetRequiredService<SpeechService>();
        public BroadcastStatus Status => App.Services.GetRequiredService<BroadcastStatus>();
        /// <summary>
        /// Builds the dashboard view on every call, so it reflects the moment it is polled. It is
        /// null when nothing is on air.
        /// </summary>
        public OnAirView? OnAir() => App.Services.GetRequiredService<DashboardViewBuilder>().Build().OnAir;

        public async ValueTask DisposeAsync()
        {
            await Hub.DisposeAsync();
            await App.DisposeAsync();
        }
    }

    /// <summary>On air for about its audio length: not cut to half, and cleared within 2 s of its end (slack for a loaded machine).</summary>
    static void AssertAired(double seconds, double expected) => Assert.InRange(seconds, expected / 2, expected + 2);

    /// <summary>Runs <paramref name="start"/>, then times how long <paramref name="onAir"/> holds, in seconds.</summary>
    static async Task<double> TimeOnAirAsync(Func<bool> onAir, Action start)
    {
        // The action runs before the wait, so the line cannot go on and off air before polling
        // begins.
        start();
        await WaitForAsync(onAir);
        // Timing starts once polling first sees the line on air, so the measured time can fall
        // short of the audio by up to a polling interval.
        var clock = Stopwatch.StartNew();
        // The wait for the line to clear allows 20 s, more than the default 10, to cover the
        // longest line plus slack.
        await WaitForAsync(() => !onAir(), 20);
        return clock.Elapsed.TotalSeconds;
    }

    static async Task WaitForAsync(Func<bool> condition, double seconds = 10)
    {
        // Polls every 10 ms and throws a TimeoutException once the condition has failed for longer
        // than the given seconds.
        for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(10))
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The condition never held.");
    }
}
