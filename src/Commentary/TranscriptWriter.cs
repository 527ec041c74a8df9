/*
 * Appends each line with a local HH:mm:ss timestamp to the transcript path, which is read from
 * options on every write. A blank path turns writing off, and the semaphore makes this instance's
 * writes run one at a time so entries don't interleave.
 */
using Microsoft.Extensions.Options;
using evneRix.Config;

namespace evneRix.Commentary;

/// <summary>
/// Plain-text log of commentary lines, appended to the configured transcript path.
/// </summary>
public sealed class TranscriptWriter
{
    private readonly IOptions<LeagueOptions> _options;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public TranscriptWriter(IOptions<LeagueOptions> options)
    {
        _options = options;
    }
    public async Task WriteAsync(string line)
    {
        var path = _options.Value.TranscriptPath;
        if (string.IsNullOrWhiteSpace(path))
            return;

        await _lock.WaitAsync();
        try
        {
            var entry = $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}";
            await File.AppendAllTextAsync(path, entry);
        }
        finally
        {
            _lock.Release();
        }
    }
}
