using System.Text.RegularExpressions;
using System.Threading.Channels;
using Azure.AI.OpenAI;
using System.ClientModel;
using NAudio.Wave;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.PronunciationAssessment;
using Microsoft.Extensions.Options;
using evneRix.Account;
using evneRix.Config;
using evneRix.Dashboard;
using OpenAI;
using OpenAI.Audio;

namespace evneRix.Speech;

/// <summary>
/// The voice of the broadcast. Lines queue up here and are spoken in order, through
/// Azure Speech or OpenAI text-to-speech depending on each voice's engine.
///
/// OpenAI voices are <b>pipelined</b>: the next line's audio is fetched while the
/// current one is still talking. Azure speaks SSML via <c>SpeakSsmlAsync</c>. OpenAI
/// audio arrives as PCM and is played through NAudio.
/// </summary>
public sealed class SpeechService(
    IOptions<SpeechOptions> options, IOptions<AzureOpenAiOptions> openAi, IOptions<LeagueOptions> league,
    BroadcastStatus status, AccountService account, ILogger<SpeechService> logger) : BackgroundService
{
    /// <summary>
    /// Capacity 3, dropping the oldest: commentary that can't air soon is stale, so a burst keeps
    /// only the newest lines.
    /// </summary>
    private readonly Channel<CommentaryLine> _queue = Channel.CreateBounded<CommentaryLine>(new BoundedChannelOptions(3)
    {
        FullMode = BoundedChannelFullMode.DropOldest
    });
    private readonly Lock _lock = new();

    /// <summary>Every line waiting its turn, so it can be told what's about to be said.</summary>
    private readonly List<CommentaryLine> _queued = [];

    private SpeechSynthesizer? _synth;
    private AudioClient? _audio;
    private CancellationTokenSource? _lineCts;
    private volatile bool _speaking;
    private volatile CommentaryLine? _current;
    // The next line's audio, fetched while the current one is talking. Keyed by the
    // line it was fetched for so a dequeue race and shutdown can drop it cleanly.
    private (CommentaryLine Line, Task<BinaryData> Audio, CancellationTokenSource Cts)? _prefetch;
    /// <summary>
    /// Fetches warmed from the desk by Prepare, oldest first, capped at MaxPrepared; the prefetch
    /// is separate because it is tied to the exact queued line.
    /// </summary>
    private readonly List<(string Key, Task<BinaryData> Audio, CancellationTokenSource Cts)> _prepared = [];
    IReadOnlyList<CommentatorOptions> _booth = [];

    private const int MaxPrepared = 4;
    private static readonly WaveFormat PcmFormat = new(24000, 16, 1);

    /// <summary>Spoken rather than glyphed: the TTS engine reads the URL character by character.</summary>
    private static readonly Dictionary<string, string> BuiltInPronunciations = new()
    {
        ["evnerix.live"] = "evnerix dot live"
    };

    /// <summary>Whether a line is playing or waiting its turn.</summary>
    public bool IsBusy => _speaking || _queue.Reader.Count > 0;

    /// <summary>
    /// Each voice's engine: the booth row with the settings overlay's pick over the top.
    /// An engine that can't speak right now (OpenAI without an endpoint, Azure Speech
    /// without a key) falls back to the booth's own choice.
    /// </summary>
    private (CommentatorOptions Voice, VoiceEngine Engine) EngineFor(CommentaryLine line) => EngineFor(line.Speaker);

    /// <summary>The same, keyed by the voice's name - so the text can be fetched while the
    /// line is still in the desk, before anyone has spoken it.</summary>
    private (CommentatorOptions Voice, VoiceEngine Engine) EngineFor(string speaker)
    {
        // Unknown speakers take the first booth row; callers check _booth.Count first, since an
        // empty booth would throw here.
        var voice = _booth.FirstOrDefault(c => string.Equals(c.Name, speaker, StringComparison.OrdinalIgnoreCase)) ?? _booth[0];
        var engine = status.VoiceEngine ?? voice.Engine;
        if (!Ready(engine))
        {
            engine = voice.Engine;
        }
        return (voice, engine);
    }

    /// <summary>
    /// What's prepared is keyed on everything text-to-speech depends on, so a script
    /// the writer's blue pencil changed after the fetch began is treated as unprepared.
    /// </summary>
    private static string PreparedKey(string speaker, string text, bool excited) => $"{speaker}\n{excited}\n{text}";

    /// <summary>Warms the cache with a line still in the desk, so none of the synthesis
    /// lands in the silence after it. Only OpenAI voices have fetches to warm - Azure
    /// Speech is synthesised asynchronously as it plays.</summary>
    public void Prepare(string text, string speaker, bool excited)
    {
        if (_audio == null || _booth.Count == 0)
        {
            return;
        }
        var (voice, engine) = EngineFor(speaker);
        if (engine != VoiceEngine.OpenAI)
        {
            return;
        }
        var key = PreparedKey(speaker, text, excited);
        lock (_lock)
        {
            if (_prepared.Any(p => p.Key == key))
            {
                return;
            }
            // Linked to the shutdown token only, so a warm fetch outlives silenced lines and stops
            // just on shutdown or eviction.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            var fetch = SynthesizeOpenAiAsync(_audio, voice, voice.VoiceFor(engine), Pronounce(text), excited, cts.Token);
            // An evicted or never-taken fetch is never awaited; observing its exception keeps a
            // fault from going unobserved.
            fetch.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            _prepared.Add((key, fetch, cts));
            // Past the cap the oldest warm fetch is cancelled and forgotten, so at most four
            // requests run ahead of the desk.
            while (_prepared.Count > MaxPrepared)
            {
                _prepared[0].Cts.Cancel();
                _prepared[0].Cts.Dispose();
                _prepared.RemoveAt(0);
            }
        }
    }

    /// <summary>Takes a line's warmed fetch out of the cache and returns it with its
    /// cancellation source so the caller can keep the fetch tied to the playing line.</summary>
    private (Task<BinaryData> Audio, CancellationTokenSource Cts)? TakePrepared(CommentaryLine line)
    {
        var key = PreparedKey(line.Speaker, line.Text, line.Excited);
        var index = _prepared.FindIndex(p => p.Key == key);
        if (index < 0)
        {
            return null;
        }
        var match = _prepared[index];
        _prepared.RemoveAt(index);
        return (match.Audio, match.Cts);
    }

    /// <summary>Starts the next line's audio fetch, unless the right one is already in flight.</summary>
    private void TryPrefetch()
    {
        if (_audio == null || _booth.Count == 0 || !_queue.Reader.TryPeek(out var next))
        {
            return;
        }
        lock (_lock)
        {
            // A different line at the head means the queue moved (a drop or a silence), so the old
            // fetch is cancelled rather than left running.
            if (_prefetch is { } existing)
            {
                if (existing.Line == next)
                {
                    return;
                }
                existing.Cts.Cancel();
                existing.Cts.Dispose();
                _prefetch = null;
            }
            var (voice, engine) = EngineFor(next);
            if (engine != VoiceEngine.OpenAI)
            {
                return;
            }
            // A line warmed from the desk is reused instead of fetched twice; its source becomes
            // the prefetch's.
            if (TakePrepared(next) is (var prepared, var prepareCts))
            {
                _prefetch = (next, prepared, prepareCts);
                return;
            }
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            var fetch = SynthesizeOpenAiAsync(_audio, voice, voice.VoiceFor(engine), Pronounce(next.Text), next.Excited, cts.Token);
            // A line that's dropped before it airs leaves the fetch behind as unobserved
            // faulted work, so take its exception.
            fetch.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            _prefetch = (next, fetch, cts);
        }
    }

    private void CancelPrefetch()
    {
        lock (_lock)
        {
            _prefetch?.Cts.Cancel();
            _prefetch?.Cts.Dispose();
            _prefetch = null;
        }
    }

    /// <summary>Whether <paramref name="carIdx"/> is already mid-line, or about to be.</summary>
    public bool IsTalkingAbout(int carIdx)
    {
        var current = _current;
        // Read once into a local: the playing loop clears _current, and a second read could see
        // null after the check.
        if (_speaking && current?.Subjects.Contains(carIdx) == true)
        {
            return true;
        }
        lock (_lock)
        {
            return _queued.Any(l => l.Subjects.Contains(carIdx));
        }
    }

    /// <param name="interrupt">A hot radio preempts live commentary: the current line is cut off mid sentence so the radio line lands on air at once.</param>
    public void Enqueue(CommentaryLine line, bool interrupt)
    {
        if (interrupt)
        {
            // Silencing first means the urgent line reaches an empty queue and plays next rather
            // than behind older lines.
            Silence();
        }
        lock (_lock)
        {
            if (_queue.Writer.TryWrite(line))
            {
                _queued.Add(line);
                // Writes past capacity evict the oldest line: mark it so its reporter
                // can reuse the subject instead of believing it still has air time.
                while (_queued.Count > 3)
                {
                    _queued[0].MarkDropped();
                    _queued.RemoveAt(0);
                }
            }
        }
        // The new line may be the next one up: start fetching it behind what's playing.
        if (_speaking)
        {
            TryPrefetch();
        }
    }

    public void Silence()
    {
        lock (_lock)
        {
            while (_queue.Reader.TryRead(out var dropped))
            {
                dropped.MarkDropped();
            }
            _queued.Clear();
        }
        CancelPrefetch();
        if (_speaking)
        {
            // The line may already have finished speaking - and its source been disposed.
            try { _lineCts?.Cancel(); } catch (ObjectDisposedException) { }
            // Not awaited: Silence can be called from any thread and only needs playback to begin
            // stopping.
            _synth?.StopSpeakingAsync();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // BackgroundService only cancels ExecuteAsync's token, so nothing aborts the
        // SSML call mid-broadcast and the host stalls until its timeout elapses.
        Silence();
        try
        {
            if (_synth != null)
            {
                await _synth.StopSpeakingAsync();
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "StopSpeaking failed during shutdown");
        }
        await base.StopAsync(cancellationToken);
    }

    void Dequeued(CommentaryLine line)
    {
        lock (_lock)
        {
            // Removed from the waiting list as it starts to play; IsTalkingAbout covers the
            // playing line through _current instead.
            _queued.Remove(line);
        }
    }

    private CancellationToken _stopping;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var o = options.Value;
        IReadOnlyList<CommentatorOptions> booth = o.Booth(league.Value);
        _booth = booth;
        _stopping = stoppingToken;
        // Voices always have an engine: the booth row with the settings overlay's
        // pick (if any) over the top.
        status.VoiceEngine ??= o.Engine;

        if (account.IsHosted)
        {
            await ConnectHostedAsync(o, stoppingToken);
        }
        else if (!string.IsNullOrWhiteSpace(o.Key))
        {
            _synth = new SpeechSynthesizer(SpeechConfig.FromSubscription(o.Key, o.Region));
        }
        else if (UsesVoice(VoiceEngine.AzureSpeech))
        {
            logger.LogWarning("Speech:Key not configured - Azure Speech voices will be text only.");
        }

        // OpenAI TTS uses the speech settings' own connection, falling back to the shared OpenAI one.
        var endpoint = Fallback(o.OpenAI.Endpoint, openAi.Value.Endpoint);
        var key = Fallback(o.OpenAI.ApiKey, openAi.Value.ApiKey);
        if (account.IsHosted)
        {
            _audio = new AzureOpenAIClient(new Uri(account.ApiUrl), account.Credential,
                new AzureOpenAIClientOptions(AzureOpenAIClientOptions.ServiceVersion.V2024_06_01))
                    .GetAudioClient(o.OpenAI.Deployment);
        }
        else if (endpoint.Length > 0 && key.Length > 0)
        {
            _audio = IsOpenAiDirect(endpoint)
                ? new OpenAIClient(new ApiKeyCredential(key), new OpenAIClientOptions { Endpoint = new Uri(endpoint) }).GetAudioClient(o.OpenAI.Deployment)
                : new AzureOpenAIClient(new Uri(new Uri(endpoint.TrimEnd('~')).GetLeftPart(UriPartial.Authority)),
                        new ApiKeyCredential(key), new AzureOpenAIClientOptions(AzureOpenAIClientOptions.ServiceVersion.V2024_06_01))
                    .GetAudioClient(o.OpenAI.Deployment);
        }
        else if (UsesVoice(VoiceEngine.OpenAI))
        {
            logger.LogWarning("No OpenAI endpoint/key for TTS - OpenAI voices will be text only.");
        }

        // Computed once after both clients are set up; an engine whose setup failed never appears
        // as available.
        status.VoiceEnginesAvailable = Enum.GetValues<VoiceEngine>().Where(Ready).ToList();

        try
        {
            await foreach (var line in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                // Per line, linked to shutdown: Silence cancels just this line while shutdown
                // still stops everything.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                _lineCts = cts;
                _current = line;
                _speaking = true;
                Dequeued(line);

                // Use the pipelined warmed fetch if it matches what's about to speak;
                // otherwise fetch now (the first line after idle, or the model changed).
                Task<BinaryData>? synthesis = null;
                // The fetch's own source, released with its link once the line is done.
                CancellationTokenSource? fetchCts = null;
                CancellationTokenRegistration fetchLink = default;
                lock (_lock)
                {
                    // Matched by reference, not by text: a fresh line with the same words still
                    // misses here, though it can hit the prepared cache below.
                    if (_prefetch is { } pending && pending.Line == line)
                    {
                        synthesis = pending.Audio;
                        fetchCts = pending.Cts;
                        _prefetch = null;
                        // A shutdown or abort mid-fetch shouldn't leave the HTTP call running.
                        fetchLink = cts.Token.Register(pending.Cts.Cancel);
                    }
                    // ...else a state change warmed the line from the desk (Prepare).
                    else if (TakePrepared(line) is (var prepared, var prepareCts))
                    {
                        synthesis = prepared;
                        fetchCts = prepareCts;
                        fetchLink = cts.Token.Register(prepareCts.Cancel);
                    }
                }
                // Start fetching the next line while this one plays.
                TryPrefetch();

                try
                {
                    var (voice, engine) = EngineFor(line);
                    var text = Pronounce(line.Text);
                    if (engine == VoiceEngine.OpenAI && _audio != null)
                    {
                        await PlayOpenAiAsync(synthesis ?? SynthesizeOpenAiAsync(_audio, voice, voice.VoiceFor(engine), text, line.Excited, cts.Token),
                            () => { if (!line.AiredAt.HasValue) { status.Speaking = line; line.MarkOnAir(); } }, cts.Token);
                    }
                    else if (engine == VoiceEngine.AzureSpeech && _synth != null)
                    {
                        await SpeakAzureAsync(_synth, voice, voice.VoiceFor(engine), text, line.Excited,
                            () => { if (!line.AiredAt.HasValue) { status.Speaking = line; line.MarkOnAir(); } }, cts.Token);
                    }
                    else
                    {
                        // Voice style has no engine configured - text-only board line.
                        if (!line.AiredAt.HasValue)
                        {
                            status.Speaking = line;
                            line.MarkOnAir();
                        }
                    }
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // A silenced line just ends; on shutdown the cancellation carries on
                    // out of the loop.
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Speech synthesis failed");
                    if (!line.AiredAt.HasValue)
                    {
                        // A failed synthesis still puts the line on the board as text
                        // (no-op if it already aired).
                        status.Speaking = line;
                        line.MarkOnAir();
                    }
                }
                finally
                {
                    // Marked dropped even after airing, so the line's reporter stops counting on
                    // it once the line leaves the air, whether it finished, failed or was
                    // silenced.
                    line.MarkDropped();
                    _lineCts = null;
                    fetchLink.Dispose();
                    fetchCts?.Dispose();
                    _speaking = false;
                    _current = null;
                    // A newer line may already own the board; only clear it if it still shows this
                    // one.
                    if (ReferenceEquals(status.Speaking, line))
                    {
                        status.Speaking = null;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            _synth?.Dispose();
        }

        // Decides whether a missing key or endpoint is worth a warning: true when any booth row or
        // the overlay's current pick uses this engine.
        bool UsesVoice(VoiceEngine engine) =>
            booth.Any(c => c.Engine == engine) || status.VoiceEngine == engine;
    }

    /// <summary>
    /// Hosted: the Azure Speech token comes from evnerix.live - and keeps
    /// coming: a hosted session routinely outlives the token, and a voice style
    /// otherwise goes silent for the rest of it.
    /// </summary>
    private async Task ConnectHostedAsync(SpeechOptions o, CancellationToken stoppingToken)
    {
        SpeechToken token;
        try
        {
            token = await account.GetSpeechTokenAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Azure Speech voices fall back to text only; OpenAI voices still speak.
            logger.LogWarning("Azure Speech voices unavailable from evnerix.live: {Reason}", ex.Message);
            return;
        }

        _synth = new SpeechSynthesizer(SpeechConfig.FromAuthorizationToken(token.Token, token.Region));
        // Runs apart from the playing loop and ends only when the shutdown token is cancelled.
        _ = Task.Run(RefreshAsync, CancellationToken.None);

        async Task RefreshAsync()
        {
            // Refresh a minute before expiry, but never sooner than a minute from now.
            var wait = TimeSpan.FromSeconds(Math.Max(60, token.ExpiresInSeconds - 60));
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(wait, stoppingToken);
                    var refreshed = await account.GetSpeechTokenAsync(stoppingToken);
                    if (_synth != null)
                    {
                        _synth.AuthorizationToken = refreshed.Token;
                    }
                    wait = TimeSpan.FromSeconds(Math.Max(60, refreshed.ExpiresInSeconds - 60));
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Couldn't refresh the speech token: {Reason}", ex.Message);
                    // After a failed refresh, retry after 30 s rather than the full token
                    // interval, so the token can still be renewed before it lapses.
                    wait = TimeSpan.FromSeconds(30);
                }
            }
        }
    }

    private static string Fallback(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback ?? "" : value;

    /// <summary>
    /// Whether `engine` can actually speak right now.
    /// </summary>
    private bool Ready(VoiceEngine engine) => engine == VoiceEngine.OpenAI ? _audio != null : _synth != null;

    /// <summary>OpenAI proper - whose TTS deployments take no <c>api-version</c>, where Azure's gateway wants one.</summary>
    private static bool IsOpenAiDirect(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.Host.Equals("api.openai.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces each pronunciation term, matched as a whole word and ignoring case,
    /// with how it should be said.
    /// </summary>
    private string Pronounce(string text)
    {
        foreach (var (term, say) in league.Value.Pronunciations.Concat(BuiltInPronunciations))
        {
            if (string.IsNullOrWhiteSpace(term))
            {
                continue;
            }
            // The lookarounds stand in for \b so terms that start or end in punctuation, such as
            // dotted names, still match whole; "$" is doubled so replacement text isn't read as a
            // group reference.
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(term)}(?!\w)", say.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// Speaks the line as SSML so the voice's rate and style apply. The line goes on
    /// air at the first synthesized audio, and the call holds for the rest of the
    /// audio's duration.
    /// </summary>
    private async Task SpeakAzureAsync(SpeechSynthesizer synth, CommentatorOptions voice, string voiceName, string text,
        bool excited, Action onStart, CancellationToken ct)
    {
        DateTime? started = null;
        // Synthesizing fires for each audio chunk; only the first marks the line as started.
        EventHandler<SpeechSynthesisEventArgs> firstAudio = (_, _) =>
        {
            if (started != null)
            {
                return;
            }
            started = DateTime.UtcNow;
            onStart();
        };
        synth.Synthesizing += firstAudio;
        SpeechSynthesisResult result;
        try
        {
            result = await synth.SpeakSsmlAsync(BuildSsml(voice, voiceName, text, excited));
        }
        finally
        {
            // The live synthesizer outlives lines; an unbound handler per line would
            // pile up (and each would capture its own line).
            synth.Synthesizing -= firstAudio;
        }
        // A cancelled result (a silence or an error) never holds the line or puts it on air here.
        if (result.Reason == ResultReason.Canceled)
        {
            var details = SpeechSynthesisCancellationDetails.FromResult(result);
            if (details.Reason == CancellationReason.Error)
            {
                logger.LogWarning("Speech synthesis error: {Error}", details.ErrorDetails);
            }
            return;
        }
        // If the first audio never fired, the line goes on air now.
        if (started == null)
        {
            started = DateTime.UtcNow;
            onStart();
        }
        // Hold the line for what's left of the synthesized duration.
        var remaining = result.AudioDuration - (DateTime.UtcNow - started.Value);
        if (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining, ct);
        }
    }

    private static async Task<BinaryData> SynthesizeOpenAiAsync(AudioClient audio, CommentatorOptions voice, string voiceName, string text, bool excited, CancellationToken ct)
    {
        var instructions = excited && !string.IsNullOrWhiteSpace(voice.ExcitedInstructions) ? voice.ExcitedInstructions : voice.Instructions;
        var options = new SpeechGenerationOptions
        {
            ResponseFormat = GeneratedSpeechFormat.Pcm,
            SpeedRatio = voice.Speed,
            Instructions = string.IsNullOrWhiteSpace(instructions) ? null : instructions
        };
        return (await audio.GenerateSpeechAsync(text, new GeneratedSpeechVoice(voiceName), options, ct)).Value;
    }

    private static async Task PlayOpenAiAsync(Task<BinaryData> synthesis, Action onStart, CancellationToken ct)
    {
        // Awaiting the fetch first means a line dropped mid-fetch never touches the board.
        var audio = await synthesis;
        // A line silenced while its audio downloaded ends here, before any sound or board change.
        ct.ThrowIfCancellationRequested();

        using var source = new RawSourceWaveStream(audio.ToStream(), PcmFormat);
        using var output = new WaveOut();
        // Continuations run asynchronously so the rest of the line doesn't run on NAudio's
        // playback-stopped callback thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, _) => done.TrySetResult();
        output.Init(source);
        output.Play();
        // Playback is confirmed audible now - the line's only on air once it plays.
        onStart();
        // Registered only after Play, so a cancellation that arrived during the fetch was already
        // thrown above; Stop raises PlaybackStopped, which completes the wait.
        await using var reg = ct.Register(output.Stop);
        await done.Task;
        // A silence skip stops playback and lands here as a normal stop - don't
        // report the truncated line as complete.
        ct.ThrowIfCancellationRequested();
    }

    private static string BuildSsml(CommentatorOptions voice, string voiceName, string text, bool excited)
    {
        // An excited line takes the voice's excited tuning where it has one.
        var rate = excited && !string.IsNullOrWhiteSpace(voice.ExcitedRate) ? voice.ExcitedRate : voice.Rate;
        var style = excited && !string.IsNullOrWhiteSpace(voice.ExcitedStyle) ? voice.ExcitedStyle : voice.Style;
        // Text and attributes are XML-escaped so an ampersand or angle bracket in commentary can't
        // break the SSML.
        var body = System.Security.SecurityElement.Escape(text);
        if (!string.IsNullOrWhiteSpace(rate))
        {
            body = $"<prosody rate=\"{System.Security.SecurityElement.Escape(rate)}\">{body}</prosody>";
        }
        if (!string.IsNullOrWhiteSpace(style))
        {
            body = $"<mstts:express-as style=\"{System.Security.SecurityElement.Escape(style)}\">{body}</mstts:express-as>";
        }
        // xml:lang follows the voice's own language ("ar-SA-..." → "ar-SA"), en-GB otherwise.
        var parts = voiceName.Split('-');
        // Example: "en-US-Foo" gives "en-US"; a name without a hyphen gets en-GB.
        var lang = parts.Length >= 2 ? parts[0] + "-" + parts[1] : "en-GB";
        return $"""
            <speak version="1.0" xmlns="http://www.w3.org/2001/10/synthesis" xmlns:mstts="https://www.w3.org/2001/mstts" xml:lang="{lang}">
              <voice name="{System.Security.SecurityElement.Escape(voiceName)}">{body}</voice>
            </speak>
            """;
    }
}
