using System.Text;
using System.Text.Json;
using Azure.AI.OpenAI.Chat;
using Microsoft.Extensions.Logging;
using evneRix.Telemetry;
using OpenAI.Chat;

namespace evneRix.Director;

/// <summary>
/// LLM-guided camera choice. Given the scored shot candidates (and, for battles, a per-rival
/// ahead/behind note from telemetry), suggests which car should be shown next and which camera
/// group suits the moment (onboard forward for a car chasing, rear onboard for a car defending,
/// TV for incidents and chaos). The suggestion may also change the camera group.
/// </summary>
public sealed class AiDirectorAdvisor
{
    /// <summary>
    /// CarIdx is never negative; a reply of -1 comes back as null instead.
    /// </summary>
    public sealed record Decision(int CarIdx, string CameraGroup, string Reason);
    /// <summary>
    /// Field names are lower case to match the JSON keys the system prompt asks for, since the
    /// deserializer is given no options.
    /// </summary>
    private sealed record Response(int carIdx, string cameraGroup, string reason);

    private const string SystemPrompt =
        """
        You are a TV race director for an iRacing league livestream. Pick which car the broadcast should follow next
        to give viewers the most exciting, story-driven coverage. Prefer close battles, incidents, leaders and storylines
        that haven't been shown recently. Point cameras at the action: for a car chasing a rival ahead use a forward-facing
        onboard (Nose, Roll Bar, Cockpit, Gyro, Chase); for a car defending from a rival behind use a rear-facing one
        (Gearbox, Rear Chase); use TV/wide cameras for crashes, offs and lone cars. Where a rival is given, it says whether
        they are ahead of or behind that car right now. Onboards are re-pointed at the action when your choice is used.
        Reply ONLY with JSON: {"carIdx": <int>, "cameraGroup": "<name from list>", "reason": "<short>"}.
        Return carIdx -1 to keep the current shot.
        """;

    private readonly ChatClient _chat;
    private readonly RaceState _state;
    private readonly LlmGate _gate;
    private readonly ILogger<AiDirectorAdvisor> _log;

    public AiDirectorAdvisor(ChatClient chat, RaceState state, LlmGate gate, ILogger<AiDirectorAdvisor> logger)
    {
        _chat = chat; _state = state; _gate = gate; _log = logger;
    }

    /// <summary>
    /// <paramref name="rivalNotes"/> explains, per candidate car index, its closest rival and whether
    /// that rival is ahead or behind - up-to-the-moment telemetry the LLM can use to
    /// point an onboard forward or backward. Pass an empty dictionary when there is no such note.
    /// </summary>
    public async Task<Decision?> SuggestAsync(
        IReadOnlyList<ShotCandidate> candidates, int currentCar,
        IReadOnlyDictionary<int, string> rivalNotes)
    {
        // When the gate refuses, null is returned with no request made, the same as keeping the
        // rules' shot.
        if (!_gate.TryAcquire()) return null;
        var sb = new StringBuilder();
        sb.AppendLine(_state.Summarize(10));
        sb.AppendLine($"Currently showing carIdx {currentCar} ({_state.DriverName(currentCar)}).");
        sb.AppendLine("Candidates:");
        foreach (var c in candidates)
            sb.AppendLine($"- carIdx {c.CarIdx} {_state.DriverName(c.CarIdx)}: score {c.Score:0}, {c.Reason}" +
                          (c.OtherCarIdx >= 0 ? $" (rival: {_state.DriverName(c.OtherCarIdx)}" +
                                                (rivalNotes.TryGetValue(c.CarIdx, out var note) ? $", {note}" : "") +
                                                ")" : ""));
        // List the non-scenic, non-static camera groups the model may choose from.
        sb.AppendLine("Camera groups: " + string.Join(", ",
            _state.CameraGroups.Where(g => !g.IsScenic).Select(g => g.Name).Where(n => !CameraDirector.IsStaticGroup(n))));

        // The request is cancelled after six seconds; the cancellation lands in the catch and
        // returns null.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        try
        {
            var options = new ChatCompletionOptions
            {
                ResponseFormat = ChatResponseFormat.CreateJsonObjectFormat(),
                // Reasoning models spend part of the budget on hidden reasoning, so leave
                // headroom for this tiny JSON reply.
                MaxOutputTokenCount = 1000,
                // Low reasoning: pick a car and a camera, no stated chain of thought.
                ReasoningEffortLevel = ChatReasoningEffortLevel.Low
            };
            // Sends the token limit as the newer max-completion-tokens field, which reasoning
            // models take in place of the older max-tokens field.
            options.SetNewMaxCompletionTokensPropertyEnabled();
            var completion = await _chat.CompleteChatAsync(new ChatMessage[]
            {
                new SystemChatMessage(SystemPrompt),
                new UserChatMessage(sb.ToString())
            }, options, cts.Token);
            // Only the first content part is read; the reply is expected to be a single JSON
            // object.
            var text = completion.Value.Content[0].Text;
            var parsed = JsonSerializer.Deserialize<Response>(text);
            if (parsed is null || parsed.carIdx < 0) return null;
            // The camera group is passed through as returned and is not checked against the listed
            // groups.
            return new Decision(parsed.carIdx, parsed.cameraGroup, parsed.reason ?? "");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AI director suggestion failed; using rules");
            return null;
        }
    }
}
