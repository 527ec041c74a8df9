using evneRix.Config;
using Microsoft.Extensions.Options;

namespace evneRix.Director;

/// <summary>
/// Shared pacing for the Azure OpenAI deployment: tracks call timestamps in a
/// one-minute sliding window and tells callers whether another call fits
/// under the configured request rate.
/// </summary>
public sealed class LlmGate
{
    private readonly IOptions<AzureOpenAiOptions> _options;
    /// <summary>
    /// Oldest first, because calls are queued in time order under the lock.
    /// </summary>
    private readonly Queue<DateTime> _calls = new();
    private readonly Lock _lock = new();

    public LlmGate(IOptions<AzureOpenAiOptions> options)
    {
        _options = options;
    }

    /// <summary>Records a call and returns true if it fits under the per-minute cap.</summary>
    public bool TryAcquire()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Timestamps older than 60 seconds are dropped first, so the count below covers only
            // the current window; exactly 60 seconds still counts.
            while (_calls.Count > 0 && (now - _calls.Peek()).TotalSeconds > 60)
            {
                _calls.Dequeue();
            }

            // A cap of zero or less rejects every call. A rejected call is not queued, so only
            // successful calls use up the window.
            if (_calls.Count >= _options.Value.MaxCallsPerMinute)
            {
                return false;
            }

            _calls.Enqueue(now);
            return true;
        }
    }
}
