// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech, not served here): SpeechSynthesizer.
namespace Microsoft.CognitiveServices.Speech;

public sealed class SpeechSynthesizer(SpeechConfig config) : IDisposable
{
    public event EventHandler<SpeechSynthesisEventArgs>? Synthesizing;

    public string AuthorizationToken { get => config.AuthorizationToken; set => config.AuthorizationToken = value; }

    public Task<SpeechSynthesisResult> SpeakSsmlAsync(string ssml) => throw new NotImplementedException();

    public Task StopSpeakingAsync() => Task.CompletedTask;

    public void Dispose() { }
}
