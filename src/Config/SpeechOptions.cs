namespace evneRix.Config;

/// <summary>
/// Configuration for text-to-speech. Voice/Style/Rate are the fallback for when no Commentators
/// are configured at all.
/// </summary>
public sealed class SpeechOptions
{
   /// <summary>Which engine voices the booth, when set.</summary>
   public VoiceEngine? Engine { get; set; }

   /// <summary>Azure AI Speech resource key and region.</summary>
   public string Key { get; set; } = "";
   /// <summary>
   /// Used together with Key for Azure AI Speech.
   /// </summary>
   public string Region { get; set; } = "eastus";

   /// <summary>The commentators in the booth; left empty, Booth() builds a single one from the
   /// settings below.</summary>
   public List<CommentatorOptions> Commentators { get; set; } = [];

   /// <summary>Settings for OpenAI text-to-speech.</summary>
   public OpenAiTtsOptions OpenAI { get; set; } = new();

   /// <summary>The configured commentators, or — when none are configured — one Azure Speech
   /// commentator carrying the league's commentator name and persona and the voice settings
   /// here.</summary>
   public IReadOnlyList<CommentatorOptions> Booth(LeagueOptions league) => Commentators.Count > 0
      ? Commentators
      :
      [
         new CommentatorOptions { Name = league.CommentatorName, Persona = league.Persona,
            Engine = VoiceEngine.AzureSpeech, Voice = Voice, Style = Style, ExcitedStyle = ExcitedStyle,
            Rate = Rate, ExcitedRate = ExcitedRate },
      ];

   /// <summary>
   /// These voice settings matter only when Commentators is empty and Booth builds the single
   /// fallback commentator.
   /// </summary>
   public string Voice { get; set; } = "en-US-GuyNeural";
   public string Style { get; set; } = "cheerful";
   public string ExcitedStyle { get; set; } = "excited";
   /// <summary>
   /// Rates are relative text such as "+8%", passed on as strings.
   /// </summary>
   public string Rate { get; set; } = "+8%";
   public string ExcitedRate { get; set; } = "+15%";
}

/// <summary>One voice persona — its own voice and behaviour.</summary>
public sealed class CommentatorOptions
{
   /// <summary>Who this commentator says they are.</summary>
   public string? Persona { get; set; }

   /// <summary>Their position on the broadcast, e.g. "play-by-play" or "colour".</summary>
   public string? Role { get; set; }
   /// <summary>
   /// Nullable, so an unset value can be told apart from zero.
   /// </summary>
   public double? MaxShare { get; set; }
   /// <summary>
   /// Defaults to the same name as LeagueOptions.CommentatorName.
   /// </summary>
   public string Name { get; set; } = "Monkey";

   /// <summary>The voice on this commentator's own engine.</summary>
   public string Voice { get; set; } = "en-US-GuyNeural";

   /// <param name="engine">The engine being spoken to: Voice on this commentator's own engine,
   /// otherwise that engine's own voice or its default.</param>
   public string VoiceFor(VoiceEngine engine) => engine == Engine ? Voice
      : engine == VoiceEngine.OpenAI ? OpenAIVoice ?? "alloy" : AzureVoice ?? "en-US-GuyNeural";

   /// <summary>The voice used when OpenAI speaks for this commentator.</summary>
   public string? OpenAIVoice { get; set; }

   /// <summary>The voice used when Azure Speech speaks for this commentator.</summary>
   public string? AzureVoice { get; set; }

   /// <summary>Azure Speech style/rate for this commentator's turns.</summary>
   public string? Style { get; set; }
   public string? ExcitedStyle { get; set; }
   /// <summary>
   /// Relative rate text like SpeechOptions.Rate; null leaves it unset for this commentator.
   /// </summary>
   public string? Rate { get; set; }
   public string? ExcitedRate { get; set; }

   /// <summary>OpenAI-only — plain-language delivery instructions for calm and excited lines.</summary>
   public string? Instructions { get; set; }
   /// <summary>
   /// Used for excited lines, alongside Instructions for calm ones.
   /// </summary>
   public string? ExcitedInstructions { get; set; }

   /// <summary>OpenAI-only — speech speed (1.0 is normal).</summary>
   public float? Speed { get; set; }

   /// <summary>Which voice engine speaks this commentator.</summary>
   public VoiceEngine Engine { get; set; }
}

/// <summary>
/// Endpoint, key and deployment for OpenAI text-to-speech.
/// </summary>
public sealed class OpenAiTtsOptions
{
   /// <summary>OpenAI's audio-speech API.</summary>
   public string Endpoint { get; set; } = "";
   public string ApiKey { get; set; } = "";
   /// <summary>
   /// Names the speech model deployment, not the chat deployment.
   /// </summary>
   public string Deployment { get; set; } = "gpt-4o-mini-tts";
}
