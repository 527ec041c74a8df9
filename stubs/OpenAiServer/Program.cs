// Stands in for the Azure OpenAI service that the app reaches through the Azure.AI.OpenAI/OpenAI .NET
// packages: chat completions (plain JSON and SSE-streamed) and audio speech, served on loopback.
// Each reply is built from its request: commentary lines for the speakers asked for, naming the
// drivers listed as on screen and saying what the instruction asks; the camera director's JSON
// pick among the listed candidates and camera groups; and 24 kHz 16-bit mono PCM (or WAV) audio whose
// length follows from the text. Any key is accepted, but one (api-key, or a bearer token) must be sent.
// Start: dotnet run --project stubs/OpenAiServer [-- http://127.0.0.1:5071], or set OPENAI_STUB_URL.
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var url = args.FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase))
    ?? Environment.GetEnvironmentVariable("OPENAI_STUB_URL") ?? "http://127.0.0.1:5071";
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(url);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
const int SampleRate = 24000;

// Like the service: no key, no answer; every call names its api-version.
app.Use(async (ctx, next) =>
{
    var bearer = ctx.Request.Headers.Authorization.ToString();
    if (string.IsNullOrWhiteSpace(ctx.Request.Headers["api-key"]) &&
        !(bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && bearer[7..].Trim().Length > 0))
        await Error(401, "Access denied due to missing subscription key.").ExecuteAsync(ctx);
    else if (string.IsNullOrWhiteSpace(ctx.Request.Query["api-version"]))
        await Error(400, "Missing required query parameter: api-version.").ExecuteAsync(ctx);
    else
        await next(ctx);
});

app.MapPost("/openai/deployments/{deployment}/chat/completions", async (string deployment, HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    if (body?["messages"] is not JsonArray messages || messages.Count == 0)
        return Error(400, "'messages' is required.");
    string Said(params string[] roles) => string.Join("\n", messages
        .Where(m => roles.Contains((string?)m?["role"])).Select(m => Text(m!["content"]))).Replace("\r", "");
    var (system, user) = (Said("system", "developer"), Said("user"));
    var json = (string?)body["response_format"]?["type"] == "json_object";
    var reply = json ? Direct(user) : Commentate(system, user);
    var stream = (bool?)body["stream"] == true;
    app.Logger.LogInformation("chat {Deployment}{Stream}: {Reply}", deployment, stream ? " (streamed)" : "", reply);

    var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var usage = new { prompt_tokens = Words(system + " " + user), completion_tokens = Words(reply), total_tokens = Words(system + " " + user) + Words(reply) };
    if (!stream)
        return Results.Json(new
        {
            id, @object = "chat.completion", created, model = deployment,
            choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop", logprobs = (object?)null } },
            usage,
        });

    // Server-sent events: a role chunk, the reply a word at a time, the stop, usage if asked, then [DONE].
    ctx.Response.ContentType = "text/event-stream";
    async Task Send(string data)
    {
        await ctx.Response.WriteAsync($"data: {data}\n\n");
        await ctx.Response.Body.FlushAsync();
    }
    string Chunk(object delta, string? finish) => JsonSerializer.Serialize(new
    {
        id, @object = "chat.completion.chunk", created, model = deployment,
        choices = new[] { new { index = 0, delta, finish_reason = finish } },
    });
    await Send(Chunk(new { role = "assistant", content = "" }, null));
    foreach (var piece in Regex.Split(reply, @"(?<=\s)").Where(p => p.Length > 0))
        await Send(Chunk(new { content = piece }, null));
    await Send(Chunk(new { }, "stop"));
    if ((bool?)body["stream_options"]?["include_usage"] == true)
        await Send(JsonSerializer.Serialize(new { id, @object = "chat.completion.chunk", created, model = deployment, choices = Array.Empty<object>(), usage }));
    await Send("[DONE]");
    return Results.Empty;
});

app.MapPost("/openai/deployments/{deployment}/audio/speech", async (string deployment, HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body);
    var (input, voice) = ((string?)body?["input"], (string?)body?["voice"]);
    var format = (string?)body?["response_format"] ?? "mp3";
    if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(voice))
        return Error(400, "'input' and 'voice' are required.");
    if (format is not ("pcm" or "wav"))
        return Error(400, $"This stand-in makes pcm or wav audio, not {format}.");

    // About 0.06 s a character at speed 1: a quiet hum, each voice on its own note.
    var speed = Math.Clamp((double?)body!["speed"] ?? 1, 0.25, 4);
    var samples = (int)(SampleRate * input.Length * 0.06 / speed);
    var hz = 110 + voice.Sum(c => c) % 220;
    var pcm = new byte[samples * 2];
    for (var i = 0; i < samples; i++)
        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(600 * Math.Sin(2 * Math.PI * hz * i / SampleRate)));
    app.Logger.LogInformation("speech {Deployment}/{Voice}: {Seconds:0.00}s {Format} for \"{Input}\"",
        deployment, voice, (double)samples / SampleRate, format, input);
    return format == "pcm" ? Results.Bytes(pcm, "audio/pcm") : Results.Bytes([.. Wav(pcm.Length), .. pcm], "audio/wav");
});

app.Run();

static IResult Error(int status, string message) =>
    Results.Json(new { error = new { code = status.ToString(), message } }, statusCode: status);

// A message's content is a string, or an array of parts whose text parts are joined.
static string Text(JsonNode? content) => content is JsonArray parts
    ? string.Concat(parts.Select(p => (string?)p?["text"]))
    : (string?)content ?? "";

static int Words(string s) => s.Split(' ', '\n').Count(w => w.Length > 0);

// The commentary booth's reply (CommentaryService): one "Name: line" per speaker asked for.
static string Commentate(string system, string user)
{
    // The booth: "- Name (lead, ...)" and "- Name (co-commentator)" lines, or a lone "You are Name, the lead commentator".
    var booth = Regex.Matches(system, @"^- (.+?) \((?:lead|co-commentator)", RegexOptions.Multiline)
        .Select(m => m.Groups[1].Value).ToList();
    if (booth.Count == 0)
        booth.Add(Regex.Match(system, @"You are (.+?),").Groups[1].Value);
    var lead = booth[0];

    // Drivers under "ON SCREEN NOW" (with any place they finished in); the instruction is what follows the data's last "- " list.
    var lines = user.Split('\n');
    var onScreen = new List<string>();
    var results = new List<string>();
    string? lastSpeaker = null;
    var start = 0;
    for (var i = 0; i < lines.Length; i++)
    {
        if (!Regex.IsMatch(lines[i], "^(ON SCREEN|EARLIER IN|Your recent lines|No data yet)")) continue;
        for (start = i + 1; start < lines.Length && lines[start].StartsWith("- "); start++)
            if (lines[i].StartsWith("ON SCREEN") &&
                Regex.Match(lines[start], @"^- (?:\[CAMERA FOCUS\] )?(?:P\d+ )?#\S*\s+(.+?) \(") is { Success: true } m)
            {
                onScreen.Add(m.Groups[1].Value);
                if (Regex.Match(lines[start], @"finished (P\d+)") is { Success: true } f) results.Add($"{m.Groups[1].Value} {f.Groups[1].Value}");
            }
            else if (lines[i].StartsWith("Your recent lines") && Regex.Match(lines[start], @"^- (.+?): ") is { Success: true } r)
                lastSpeaker = r.Groups[1].Value;
    }
    var ask = lines[start..].Where(l => l.Trim().Length > 0).ToList();
    var asked = string.Join("\n", ask);

    // Who speaks: everyone in a given order, or the one named (after the lead's welcome), else whoever didn't say the
    // newest recent line (so a booth shares the lines), else the lead.
    var next = booth.FirstOrDefault(b => b.Length > 0 && lastSpeaker != null && b != lastSpeaker) ?? lead;
    var welcome = Regex.IsMatch(asked, @"first line", RegexOptions.IgnoreCase);
    var order = Regex.Match(asked, @"in this order: (.+?)\.(?:\s|$)");
    var named = booth.FirstOrDefault(b => b.Length > 0 &&
        Regex.IsMatch(asked, $@"\b{Regex.Escape(b)}(?:'s sign-off| says| calls)", RegexOptions.IgnoreCase)) ?? next;
    List<string> speakers = order.Success ? [.. order.Groups[1].Value.Split(", then ")]
        : welcome && named != lead ? [lead, named] : [named];

    // What to say: the names and places read out, a goodbye, or the drivers on screen and the instruction's gist.
    var exact = Regex.Matches(asked, @"\bas ""([^""]+)""").Select(m => m.Groups[1].Value).Distinct().ToList();
    var finishers = Regex.Matches(asked, @"^- P(\d+): (.+)$", RegexOptions.Multiline)
        .Select((m, i) => $"{m.Groups[2].Value}{(i == 0 ? " takes" : "")} P{m.Groups[1].Value}").ToList();
    var gist = string.Join(' ', Regex.Replace(ask.FirstOrDefault() ?? "", @"[""“”]|:(?=\s)", m => m.Value == ":" ? " -" : "")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(30)).TrimEnd('.', ',', ';', ' ') + ".";
    var track = Regex.Match(user, @"^Track: (.+?)\. Session:", RegexOptions.Multiline).Groups[1].Value;
    // A sign-off gives what it is asked for: thanks to whoever it names, the results given, from where, and the goodbye.
    var thanked = Regex.Match(asked, @"\bthanks? (?:the )?(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
    string[] signOff = [thanked.Length > 0 ? $"Thank you {thanked}" : "", .. results, track.Length > 0 ? $"from {track}" : "",
        Regex.Match(asked, @"\b(?:goodbye|farewell|bye)\b", RegexOptions.IgnoreCase).Value];
    var said = Regex.IsMatch(asked, @"sign[- ]?off", RegexOptions.IgnoreCase) ? string.Join(", ", signOff.Where(p => p.Length > 0)) + "!"
        : finishers.Count > 0 ? string.Join(", ", finishers) + "."
        : onScreen.Count > 0 ? $"Eyes on {string.Join(" and ", onScreen)} - {gist}"
        : gist;
    var site = exact.Count > 0 ? string.Join(" and ", exact) : "the broadcast";
    // The welcome sets the scene given (where, when, weather, today's race) and introduces the booth with the roles asked.
    var scene = Regex.Matches(user, @"^(?:Where|Time of day[^:]*|Weather|Today): (.+?)\.?$", RegexOptions.Multiline)
        .Select(m => m.Groups[1].Value).Where(v => v != "unknown").DefaultIfEmpty(track).Where(v => v.Length > 0).ToList();
    var intro = booth.Select(b => Regex.Match(asked, $@"\b{Regex.Escape(b)} \(([^)]+)\)") is { Success: true } r ? $"{b}, {r.Groups[1].Value}" : b).ToList();

    return string.Join("\n", speakers.Select((speaker, k) =>
    {
        var text = !welcome || k > 0 ? said
            : $"Welcome to {site}{(scene.Count > 0 ? $": {string.Join(", ", scene)}" : "")}. " +
              (lead.Length > 0 ? $"I'm {intro[0]}{(intro.Count > 1 ? $", with {string.Join(" and ", intro.Skip(1))}" : "")}. " : "") +
              (speakers.Count == 1 ? said : "");
        // Strings to write exactly go on the last line, unless the welcome already said them.
        if (!welcome && k == speakers.Count - 1 && exact.Count > 0)
            text += $" Find us at {site}.";
        return speaker.Length > 0 ? $"{speaker}: {text.Trim()}" : text.Trim();
    }));
}

// The camera director's JSON reply (AiDirectorAdvisor): the top-scored candidate and a camera group that suits it.
static string Direct(string user)
{
    var candidates = Regex.Matches(user, @"^- carIdx (\d+) (.*?): score (-?\d+), (.*)$", RegexOptions.Multiline)
        .Select(m => (Car: int.Parse(m.Groups[1].Value), Name: m.Groups[2].Value, Score: int.Parse(m.Groups[3].Value), Why: m.Groups[4].Value))
        .ToList();
    var groups = Regex.Match(user, @"^Camera groups: (.*)$", RegexOptions.Multiline).Groups[1].Value
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (candidates.Count == 0)
        return JsonSerializer.Serialize(new { carIdx = -1, cameraGroup = "", reason = "no candidates listed" });

    var best = candidates.MaxBy(c => c.Score);
    // TV for incidents and lone cars; rear-facing onboards for a car with a rival behind, forward ones for a chaser.
    Func<string, bool> suits = Regex.IsMatch(best.Why, @"\b(crash|incident|off|spin|spun|stopped|contact|collision)", RegexOptions.IgnoreCase)
        ? g => g.StartsWith("TV", StringComparison.OrdinalIgnoreCase)
        : best.Why.Contains("behind") ? g => g is "Gearbox" or "Rear Chase"
        : best.Why.Contains("ahead") ? g => g is "Nose" or "Roll Bar" or "Cockpit" or "Gyro" or "Chase"
        : g => g.StartsWith("TV", StringComparison.OrdinalIgnoreCase);
    var group = groups.FirstOrDefault(suits) ?? groups.FirstOrDefault() ?? "";
    return JsonSerializer.Serialize(new
    {
        carIdx = best.Car, cameraGroup = group,
        reason = $"{best.Name}: top score {best.Score} of {candidates.Count} candidates ({best.Why})",
    });
}

// A 44-byte RIFF header for 24 kHz 16-bit mono PCM of the given length.
static byte[] Wav(int bytes)
{
    var h = new byte[44];
    "RIFF"u8.CopyTo(h); BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(4), 36 + bytes);
    "WAVEfmt "u8.CopyTo(h.AsSpan(8)); BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(16), 16);
    BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(22), 1);
    BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(24), SampleRate); BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(28), SampleRate * 2);
    BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(32), 2); BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(34), 16);
    "data"u8.CopyTo(h.AsSpan(36)); BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(40), bytes);
    return h;
}
