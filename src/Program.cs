using System.ClientModel;
using System.Diagnostics;
using Azure.AI.OpenAI;
using evneRix.Account;
using evneRix.Commentary;
using evneRix.Config;
using evneRix.Dashboard;
using evneRix.Desktop;
using evneRix.Director;
using evneRix.Events;
using evneRix.Speech;
using evneRix.Telemetry;
using Microsoft.Extensions.Options;
using OpenAI.Chat;

namespace evneRix;

/// <summary>
/// The start: builds the dashboard server with every part of the booth joined to it, signs in to
/// the hosted service when that is the setup, then runs behind the window (Windows) or on its own.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack starts an installed app with its own hook arguments while it installs and updates.
        Velopack.VelopackApp.Build().Run();
        var logs = new UiLogSink();
        var app = Build(args, logs);
        if (!SignInAsync(app).GetAwaiter().GetResult()) return 1;
        var updateUrl = app.Services.GetRequiredService<IOptions<ServiceOptions>>().Value.UpdateUrl;
        if (!string.IsNullOrWhiteSpace(updateUrl))
            _ = AppUpdates.DownloadForNextStartAsync(updateUrl, app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("evneRix"));
#if WINDOWS
        new System.Windows.Application().Run(new MainWindow(app, app.Services.GetRequiredService<IOptions<DashboardOptions>>().Value, logs));
#else
        // No window drains the log pane's queue here, so it is emptied as it fills.
        using var drain = new Timer(_ => logs.Drain(), null, 1000, 1000);
        app.Run();
#endif
        return 0;
    }

    /// <summary>The host with every part registered, the hub mapped and the pages served; not started.</summary>
    public static WebApplication Build(string[] args, UiLogSink logs)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddProvider(logs);
        var config = builder.Configuration;
        var dashboard = config.GetSection("Dashboard").Get<DashboardOptions>() ?? new();
        builder.WebHost.UseUrls(dashboard.Url);

        var services = builder.Services;
        services.Configure<LeagueOptions>(config.GetSection("League"));
        services.Configure<DirectorOptions>(config.GetSection("Director"));
        services.Configure<SpeechOptions>(config.GetSection("Speech"));
        services.Configure<AzureOpenAiOptions>(config.GetSection("AzureOpenAI"));
        services.Configure<ServiceOptions>(config.GetSection("Service"));
        services.Configure<DashboardOptions>(config.GetSection("Dashboard"));
        services.AddSignalR();

        services.AddSingleton<RaceState>();
        services.AddSingleton<RaceEventBus>();
        services.AddSingleton<BroadcastStatus>();
        services.AddSingleton<InterestScorer>();
        services.AddSingleton<LlmGate>();
        services.AddSingleton<TranscriptWriter>();
        services.AddSingleton<DashboardViewBuilder>();
        services.AddSingleton<ReplayController>();
        services.AddSingleton<AiDirectorAdvisor>();
        services.AddSingleton(sp =>
        {
            var service = sp.GetRequiredService<IOptions<ServiceOptions>>().Value;
            return new AccountService(service, service.IsHosted(sp.GetRequiredService<IOptions<AzureOpenAiOptions>>().Value));
        });
        services.AddSingleton(sp =>
        {
            var openAi = sp.GetRequiredService<IOptions<AzureOpenAiOptions>>().Value;
            var account = sp.GetRequiredService<AccountService>();
            var client = account.IsHosted
                ? new AzureOpenAIClient(new Uri(account.ApiUrl), account.Credential)
                : new AzureOpenAIClient(new Uri(openAi.Endpoint), new ApiKeyCredential(openAi.ApiKey));
            return client.GetChatClient(openAi.Deployment);
        });
        Hosted<IRacingService>(services);
        Hosted<TrackMapService>(services);
        Hosted<RaceEventDetector>(services);
        Hosted<CommentaryService>(services);
        Hosted<SpeechService>(services);
        Hosted<CameraDirector>(services);
        Hosted<DashboardBroadcaster>(services);

        var app = builder.Build();
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.MapHub<DashboardHub>("/hub");
        app.MapGet("/trackmap", (TrackMapService maps) => maps.Current is { } map ? Results.Ok(map) : Results.NotFound());

        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("evneRix");
        app.Lifetime.ApplicationStarted.Register(() => logger.LogInformation("Dashboard on {Url}, overlay on {Url}/overlay.html; running {Services}",
            dashboard.Url, dashboard.Url.TrimEnd('/'), string.Join(", ", app.Services.GetServices<IHostedService>().Select(s => s.GetType().Name))));
        if (dashboard.OpenBrowser)
            app.Lifetime.ApplicationStarted.Register(() => Process.Start(new ProcessStartInfo(dashboard.Url) { UseShellExecute = true }));
        return app;
    }

    /// <summary>One instance, shared by whoever injects it and run as a hosted service.</summary>
    static void Hosted<T>(IServiceCollection services) where T : class, IHostedService
    {
        services.AddSingleton<T>();
        services.AddHostedService(sp => sp.GetRequiredService<T>());
    }

    /// <summary>
    /// Hosted mode: signs in and reads the account before anything is broadcast. An app older than
    /// the service allows updates itself or stops; an account that can't broadcast stops with the
    /// page to subscribe on.
    /// </summary>
    static async Task<bool> SignInAsync(WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILogger<AccountService>>();
        try
        {
            // Hosted settings left out fail here, with the message for the user.
            var account = app.Services.GetRequiredService<AccountService>();
            if (!account.IsHosted) return true;
            await account.AcquireTokenAsync(true, CancellationToken.None);
            var info = await account.RefreshAsync(CancellationToken.None);
            if (Version.TryParse(info.MinAppVersion, out var min) && min > AccountService.AppVersion)
            {
                if (AppUpdates.UpdateNowAndRestart(account.UpdateUrl)) return false;
                logger.LogError("This version ({Version}) is too old for evnerix.live: install {Min} or newer.", AccountService.DisplayVersion, min);
                return false;
            }
            if (!info.CanBroadcast)
            {
                logger.LogError("Your evnerix.live plan can't broadcast right now. Subscribe at {Url}", info.SubscribeUrl ?? account.AccountUrl);
                return false;
            }
            logger.LogInformation("Signed in to evnerix.live as {Email} ({Plan})", info.Email, info.PlanName);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError("Couldn't sign in to evnerix.live: {Message}", ex.Message);
            return false;
        }
    }
}
