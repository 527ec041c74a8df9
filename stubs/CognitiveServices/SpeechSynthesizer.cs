// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech, not served here): SpeechSynthesizer.
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.CognitiveServices.Speech;

/// <summary>
/// Speaks SSML to a speaker that isn't there: reads the voice, the prosody rate and the text,
/// raises <see cref="Synthesizing"/> as the audio starts and completes once that audio has played
/// out in real time, or cancelled by <see cref="StopSpeakingAsync"/>.
/// </summary>
public sealed class SpeechSynthesizer(SpeechConfig config) : IDisposable
{
    /// <summary>A neural voice's pace at the default rate.</summary>
    private const double WordsPerMinute = 160;
    private CancellationTokenSource _stop = new();
    private bool _disposed;

    public event EventHandler<SpeechSynthesisEventArgs>? Synthesizing;

    public string AuthorizationToken { get => config.AuthorizationToken; set => config.AuthorizationToken = value; }

    public async Task<SpeechSynthesisResult> SpeakSsmlAsync(string ssml)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var stop = _stop.Token;
        if (string.IsNullOrWhiteSpace(config.Region) || string.IsNullOrWhiteSpace(config.SubscriptionKey + AuthorizationToken))
        {
            return Error("Authentication failed: no subscription key or authorization token for a region.");
        }
        XElement speak;
        try { speak = XElement.Parse(ssml); }
        catch (XmlException ex) { return Error($"Invalid SSML: {ex.Message}"); }
        var voice = speak.Descendants().FirstOrDefault(e => e.Name.LocalName == "voice")?.Attribute("name")?.Value;
        var rateText = speak.Descendants().FirstOrDefault(e => e.Name.LocalName == "prosody")?.Attribute("rate")?.Value;
        if (string.IsNullOrWhiteSpace(voice))
        {
            return Error("The SSML names no voice.");
        }
        var rate = Rate(rateText);
        if (rate is not > 0)
        {
            return Error($"Invalid prosody rate '{rateText}'.");
        }
        var words = speak.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var duration = TimeSpan.FromMinutes(words / WordsPerMinute / rate.Value);
        var clock = Stopwatch.StartNew();
        Synthesizing?.Invoke(this, new SpeechSynthesisEventArgs());
        try
        {
            await Task.Delay(duration, stop);
        }
        catch (OperationCanceledException)
        {
            return new(ResultReason.Canceled, clock.Elapsed, CancellationReason.CancelledByUser);
        }
        return new(ResultReason.SynthesizingAudioCompleted, duration);
    }

    /// <summary>Cancels whatever is speaking; its result comes back cancelled by the user.</summary>
    public Task StopSpeakingAsync()
    {
        Interlocked.Exchange(ref _stop, new()).Cancel();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _disposed = true;
        _stop.Cancel();
    }

    private static SpeechSynthesisResult Error(string details) => new(ResultReason.Canceled, TimeSpan.Zero, CancellationReason.Error, details);

    /// <summary>An SSML prosody rate as a multiple of the default: relative ("+8%"), a multiplier ("1.2") or a named pace.</summary>
    private static double? Rate(string? rate) => rate?.Trim() switch
    {
        null or "" or "default" or "medium" => 1,
        "x-slow" => 0.5,
        "slow" => 0.64,
        "fast" => 1.55,
        "x-fast" => 2,
        var r when r.EndsWith('%') && double.TryParse(r[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) => 1 + percent / 100,
        var r when double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var multiple) => multiple,
        _ => null
    };
}
