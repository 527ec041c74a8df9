// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech, not served here): synthesis results.
namespace Microsoft.CognitiveServices.Speech;

public enum ResultReason { SynthesizingAudioCompleted, Canceled }

public enum CancellationReason { Error, CancelledByUser }

public class SpeechSynthesisEventArgs : EventArgs;

/// <summary>
/// Unlike the SDK, which builds results only inside a synthesizer, this stub lets any caller
/// construct a result directly.
/// </summary>
public sealed class SpeechSynthesisResult(ResultReason reason, TimeSpan audioDuration, CancellationReason? cancellation = null, string errorDetails = "")
{
    public ResultReason Reason { get; } = reason;
    public TimeSpan AudioDuration { get; } = audioDuration;
    internal CancellationReason? Cancellation { get; } = cancellation;
    internal string ErrorDetails { get; } = errorDetails;
}

public sealed class SpeechSynthesisCancellationDetails
{
    private SpeechSynthesisCancellationDetails(CancellationReason reason, string errorDetails) => (Reason, ErrorDetails) = (reason, errorDetails);

    public CancellationReason Reason { get; }
    public string ErrorDetails { get; }

    public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) =>
        result.Cancellation is { } reason ? new(reason, result.ErrorDetails) : throw new ArgumentException("The result was not cancelled.", nameof(result));
}
