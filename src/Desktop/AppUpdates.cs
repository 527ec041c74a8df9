using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace evneRix.Desktop;

/// <summary>
/// In-app updates via a Velopack web feed. If the check or download fails,
/// the app just keeps running.
/// </summary>
public static class AppUpdates
{
    private static UpdateManager? Manager(string feedUrl)
    {
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            return null;
        }

        // Trailing slashes are trimmed from the feed address before building the web source.
        var manager = new UpdateManager(new SimpleWebSource(feedUrl.TrimEnd('/')));
        // Returns null when the app is not running from a Velopack install, so both update paths
        // do nothing there.
        return manager.IsInstalled ? manager : null;
    }

    /// <summary>
    /// Checks in the background, downloads what it finds, and applies it the next
    /// time the user closes the app.
    /// </summary>
    public static async Task DownloadForNextStartAsync(string feedUrl, ILogger logger)
    {
        try
        {
            var manager = Manager(feedUrl);
            if (manager is null)
            {
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                return;
            }

            await manager.DownloadUpdatesAsync(update);
            // Queues the downloaded release to be applied silently, without restart, after this
            // process exits.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: false);
            logger.LogInformation(
                "evnerix.live {Version} has been downloaded and installs when you close the app.",
                update.TargetFullRelease.Version);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Couldn't check for updates: {Message}", ex.Message);
        }
    }

    /// <summary>Downloads the latest release and restarts into it.</summary>
    public static bool UpdateNowAndRestart(string feedUrl)
    {
        try
        {
            var manager = Manager(feedUrl);
            // A null manager skips the check, and the test below returns false for either case.
            var update = manager?.CheckForUpdates();
            if (manager is null || update is null)
            {
                return false;
            }

            manager.DownloadUpdates(update);
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
