/*
 * Builds one prompt from the race description, the recent lines, the caller's instruction and,
 * until the broadcast has been welcomed, a scene-setting welcome request, then streams a reply
 * from the chat model. The reply is split into per-speaker lines, and lines that are empty, only a
 * booth name, or about drivers the call may not name are dropped. The surviving lines can have
 * their audio prepared before a gate task releases them, then air one by one, waiting out any
 * pause. The shared `_welcomed` flag changes only when a kept line contains `Site`.
 */
using System.Text;
using Azure.AI.OpenAI.Chat;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using evneRix.Dashboard;
using evneRix.Config;
using evneRix.Events;
using OpenAI.Chat;

namespace evneRix.Commentary;

/// <summary>
/// The commentary loop. It asks an OpenAI model for short commentary lines about the race
/// and hands them to the playback queue.
/// </summary>
public sealed partial class CommentaryService : BackgroundService
{
    /// <param name="mayName">Drivers the call may name.</param>
    /// <param name="onlyAbout">When set, any line naming a driver outside this set is dropped.</param>
    /// <param name="onQueued">Called with the commentary line, once its audio is queued.</param>
    public async Task SpeakRunningOrderAsync(HashSet<int> onScreen, string instruction,
        List<int> focusCars, CommentatorOptions? firstSpeaker, bool excited, CancellationToken ct,
        bool allowOffScreen = false, IReadOnlySet<int>? mayName = null, IReadOnlySet<int>? onlyAbout = null,
        Task<bool>? holdUntil = null, bool interrupt = false,
        Action<CommentaryLine>? onQueued = null)
    {
        var context = new StringBuilder();
        // When `allowOffScreen` is false, `mayName` is dereferenced without a null check, so
        // callers must pass it in that case. When off-screen drivers are allowed, `focusCars` is
        // passed instead.
        context.Append(DescribeRace(onScreen, allowOffScreen ? focusCars : mayName!.ToList(),
            allowOffScreen || mayName!.Count > 0));

        var recent = _state.RecentLines.ToList();
        if (recent.Count > 0)
        {
            context.AppendLine("Your recent lines (don't repeat):");
            foreach (var line in recent)
                context.AppendLine($"- {line}");
        }
        context.AppendLine(instruction);

        // Read before `firstSpeaker` is replaced below. For example, in a duo where the
        // co-commentator is asked first, the prompt says they speak after the welcome, but the
        // first reply line is credited to the lead, who gives the welcome.
        var welcoming = !_welcomed;
        if (IsDuo && firstSpeaker != null)
            context.AppendLine(welcoming && firstSpeaker != LeadVoice
                ? $"After the welcome, {firstSpeaker.Name} says the above, on their own line."
                : excited ? $"This is a big moment: {firstSpeaker.Name} calls it."
                : $"{firstSpeaker.Name} says this line.");

        // The lead voice does the welcome.
        if (welcoming && IsDuo)
            firstSpeaker = LeadVoice;

        // `_welcomed` is only set when a kept line contains `Site`, which is why the exact
        // spelling is demanded. If the model omits it, or the line is filtered out, the next call
        // asks for the welcome again.
        if (welcoming)
        {
            context.AppendLine(DescribeScene());
            context.AppendLine(IsDuo
                ? $"This is the FIRST line of the broadcast. {LeadVoice.Name} opens it with a welcome to the viewers that mentions {Site} (write it exactly as \"{Site}\"), sets the scene (where we are, the time of day, the weather and what we're " +
                $"racing today, from the scene above) and introduces everyone in the booth by name and role: {Introductions()}. " +
                "Up to 50 extra words, in their own style. The others don't introduce themselves. Then go straight into the above."
                : $"This is the FIRST line of the broadcast: open with a welcome to the viewers that introduces yourself by name and mentions {Site} (write it exactly as " +
                $"\"{Site}\"), sets the scene (where we are, the time of day, the weather and what we're racing today, from the scene above), then go straight into the above. Up to 40 extra words for the welcome.");
        }

        var completion = new StringBuilder();
        var options = new ChatCompletionOptions { MaxOutputTokenCount = 1000, ReasoningEffortLevel = ChatReasoningEffortLevel.Low };
        // Send the token limit as max_completion_tokens.
        options.SetNewMaxCompletionTokensPropertyEnabled();
        // The whole stream is collected before splitting, so nothing airs until the model has
        // finished.
        await foreach (var part in _chat.CompleteChatStreamingAsync(
            [new SystemChatMessage(SystemPrompt), new UserChatMessage(context.ToString())], options, ct))
        {
            foreach (var chunk in part.ContentUpdate)
                completion.Append(chunk.Text);
        }
        var spoken = SplitSpeakers(completion.ToString().Trim());

        var lines = new List<(CommentatorOptions speaker, string text, List<int> subjects, bool excited)>();
        for (var i = 0; i < spoken.Count; i++)
        {
            var (speaker, text) = spoken[i];
            // Only the first split line is forced to `firstSpeaker`; later lines keep the speaker
            // `SplitSpeakers` found.
            if (i == 0 && firstSpeaker != null)
                speaker = firstSpeaker;

            // Surrounding whitespace and double quotes are removed before the camera opener and
            // times are rewritten. A line left empty is skipped.
            var line = SpokenTimes(StripCameraOpener(text.Trim().Trim('"')));
            if (line.Length == 0)
                continue;
            // Drops a line that is nothing but a booth member's name, such as "Sam!", compared
            // case-insensitively after trailing punctuation is trimmed.
            if (Booth.Any(c => line.TrimEnd('.', '!', '?').Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogInformation("Dropped bare name line: {Line}", line);
                continue;
            }

            var subjects = FindSubjects(line, focusCars);
            // Visibility is read again at filter time rather than taken from `onScreen`, so a
            // driver who left the screen while the model was writing gets the line dropped.
            var visibleNow = _state.OnScreenCars(OnScreenRange);
            var hidden = allowOffScreen ? [] : subjects.Where(c => !visibleNow.Contains(c)).ToList();
            if (hidden.Count > 0)
            {
                _logger.LogInformation("Dropped line about off-screen {Drivers}: {Line}",
                    string.Join(", ", hidden.Select(_state.DriverName)), line);
                continue;
            }

            if (onlyAbout != null)
            {
                var others = subjects.Where(s => !onlyAbout.Contains(s)).ToList();
                // The pattern matches any non-empty list, so naming a single outsider drops the
                // line.
                if (others is [_, ..])
                {
                    _logger.LogInformation("Dropped line naming {Drivers}, who aren't part of this call: {Line}",
                        string.Join(", ", others.Select(_state.DriverName)), line);
                    continue;
                }
            }

            // Only the first line of an excited call is marked excited, and only if it survived
            // filtering.
            lines.Add((speaker, line, subjects, excited && i == 0));
            if (line.Contains(Site, StringComparison.OrdinalIgnoreCase))
                _welcomed = true;
        }

        if (lines.Count > 0)
        {
            // Audio for every kept line is prepared before waiting. If the gate resolves false,
            // none of them air.
            if (holdUntil != null)
            {
                foreach (var line in lines)
                    _speech.Prepare(line.text, IsDuo ? line.speaker.Name : null, line.excited);

                if (!await holdUntil)
                    return;
            }

            for (var i = 0; i < lines.Count; i++)
            {
                var (speaker, text, subjects, highlight) = lines[i];

                // Hold off while paused rather than talk over it; after a long pause the
                // remaining lines are too late to be worth saying.
                if (HoldForPause())
                {
                    // If the pause lasts longer than `PausedLineMaxSeconds`, this line and all
                    // later ones are abandoned. Lines already aired stay aired.
                    var pausedAt = DateTime.UtcNow;
                    while (HoldForPause())
                        await Task.Delay(200, ct);

                    if ((DateTime.UtcNow - pausedAt).TotalSeconds > PausedLineMaxSeconds)
                    {
                        _logger.LogInformation("Dropped line written during a pause: {Line}", text);
                        return;
                    }
                }

                // Only the first line may interrupt what is playing; the rest queue behind it.
                var queued = await AirAsync(text, speaker, subjects, highlight, interrupt && i == 0);
                onQueued?.Invoke(queued);
            }
        }
    }

    /// <summary>The scene for the welcome: where we are, the time of day at the track, the
    /// weather and what we're racing today.</summary>
    private string DescribeScene()
    {
        // `snap` may be null, in which case the time of day, weather and session length are left
        // out.
        var snap = _state.Latest;
        var place = string.Join(", ", new[] { _state.TrackName, _state.TrackConfig, _state.TrackCity, _state.TrackCountry }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Pace cars and spectators are excluded from the car count. Blank car names still count
        // but are not listed, and duplicate car names are listed once.
        var entrants = _state.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator).ToList();
        var cars = string.Join(", ", entrants.Select(d => d.CarName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
        var session = snap is null ? null : _state.SessionOf(snap);
        var today = string.Join(" - ", new[] { _league.Value.Season, _league.Value.SessionTitle, _state.SessionType }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        var scene = new StringBuilder("THE SCENE:\n");
        scene.AppendLine($"Where: {(place.Length > 0 ? place : "unknown")}.");
        // `TimeOfDay` is in seconds, and a negative value skips the line. For example, 50400
        // prints as 14:00.
        if (snap is { TimeOfDay: >= 0 })
            scene.AppendLine($"Time of day at the track: {TimeSpan.FromSeconds(snap.TimeOfDay):hh\\:mm}.");
        if (snap?.Weather is { } weather)
            scene.AppendLine($"Weather: {weather.Describe()}.");
        // A lap count takes priority over a time limit. A `TimeSeconds` of 1800 with no laps
        // prints ", 30 minutes".
        scene.AppendLine($"Today: {today}" +
            (session?.Laps is > 0 ? $", {session.Laps} laps" : session?.TimeSeconds is > 0 ? $", {session.TimeSeconds / 60:0} minutes" : "") +
            $", {entrants.Count} cars{(cars.Length > 0 ? ": " + cars : "")}.");
        return scene.ToString();
    }

    /// <summary>Everyone in the booth by name and role, lead first.</summary>
    private string Introductions() => string.Join(", ",
        Booth.Select((c, i) => $"{c.Name} ({c.Role ?? (i == 0 ? "lead commentator" : "co-commentator")})"));
}
