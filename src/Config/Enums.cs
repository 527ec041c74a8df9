namespace evneRix.Config;

/// Which speech engine produces the announcer's voice.
public enum VoiceEngine
{
    AzureSpeech,

    OpenAI,
}

/// Where announcer traffic is routed.
public enum ServiceMode
{
    /// <summary>
    /// Auto picks no route by itself; the caller resolves it to Hosted or OwnKeys.
    /// </summary>
    Auto,

    /// All calls go to evnerix.live; no keys are needed.
    Hosted,

    /// The models are called directly with their own Azure resources.
    OwnKeys,
}
