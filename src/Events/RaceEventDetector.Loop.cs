/*
 * Polls the shared telemetry state every 250 ms and passes each pair of consecutive new snapshots
 * to Detect, clearing detector memory on backward jumps, seeks or session changes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using evneRix.Telemetry;
namespace evneRix.Events;
public sealed partial class RaceEventDetector : BackgroundService {
    sealed partial record Mishap;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        // Disposing the timer on cancellation makes WaitForNextTickAsync return false, which ends
        // the loop.
        using var stop = stoppingToken.Register(timer.Dispose);
        while (await timer.WaitForNextTickAsync(default)) {
            var cur = _state.Latest;
            if (cur is null || cur == _prev) continue;
            if (_state.InPast(cur)) { _prev = null; _speedHistory.Clear(); _stops.Clear(); continue; }
            if (_state.Paused) continue;
            if (_state.ReplaySeeking) { _prev = null; Reset(); continue; }
            // A session change resets state instead of detecting; errors are logged so one bad
            // snapshot doesn't stop polling.
            try { if (_prev is not null && _prev.SessionNum != cur.SessionNum) { Reset(); _beenOut.Clear(); _trouble.Clear(); } else if (_prev is not null) Detect(_prev, cur); }
            catch (Exception e) { _logger.LogError(e, "Event detection failed"); }
            _prev = cur;
        }
    }
}
