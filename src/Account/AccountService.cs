/*
 * Signs the user in to the evnerix.live API with MSAL and calls that API over HTTP with the
 * resulting bearer token. The constructor sets up the MSAL client and the HTTP base address only
 * in hosted mode. Without them, token acquisition throws and sign-out does nothing. Every API call
 * goes through AuthorizedAsync, which asks for a token silently, so the user must first sign in
 * through AcquireTokenAsync with interaction allowed. The token cache is persisted on disk and
 * attached lazily before the first account lookup. RefreshAsync stores the latest account record
 * in Current, and SignOutAsync clears it.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Azure.Core;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using evneRix.Config;

namespace evneRix.Account;

/// <summary>
/// Raised when the speech token endpoint answers 402 Payment Required; the message is the raw
/// response body.
/// </summary>
public sealed class SubscriptionException(string message) : Exception(message);

public sealed class AccountService
{
    /// <summary>
    /// Per-user folder that holds the persisted MSAL token cache file.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evnerix.live");

    private readonly ServiceOptions _options;
    private readonly IPublicClientApplication? _msal;
    /// <summary>
    /// Its BaseAddress is set only in hosted mode, so the relative request paths below resolve only
    /// then.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Set once the disk cache is attached to the MSAL user token cache, so later calls skip
    /// registration.
    /// </summary>
    private bool _cacheRegistered;

    public AccountService(ServiceOptions options, bool hosted)
    {
        _options = options;
        IsHosted = hosted;
        if (!hosted)
            return;

        // All four settings are required in hosted mode, so a missing one fails construction
        // rather than a later sign-in.
        if (string.IsNullOrWhiteSpace(options.ApiUrl) || string.IsNullOrWhiteSpace(options.Authority)
            || string.IsNullOrWhiteSpace(options.ClientId) || string.IsNullOrWhiteSpace(options.ApiScope))
        {
            throw new InvalidOperationException(
                "Service:ApiUrl, Authority, ClientId and ApiScope must be set to sign in to evnerix.live " +
                "(or set AzureOpenAI and Speech keys to run on your own Azure resources).");
        }

        _msal = PublicClientApplicationBuilder.Create(options.ClientId)
            .WithAuthority(options.Authority, true)
            .WithRedirectUri("http://localhost")
            .Build();

        _http.BaseAddress = new Uri(options.ApiUrl.TrimEnd('/') + "/");
    }

    public bool IsHosted { get; }
    public string ApiUrl => _options.ApiUrl;
    public string AccountUrl => _options.AccountUrl;
    public string UpdateUrl => _options.UpdateUrl;
    public AccountInfo? Current { get; private set; }

    public static Version AppVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Three-part form, e.g. 1.4.2 from 1.4.2.0.
    /// </summary>
    public static string DisplayVersion => AppVersion.ToString(3);

    private async Task EnsureCacheAsync()
    {
        if (_cacheRegistered)
            return;

        Directory.CreateDirectory(CacheDir);
        var properties = new StorageCreationPropertiesBuilder("msal.cache", CacheDir).Build();
        var helper = await MsalCacheHelper.CreateAsync(properties);
        // _msal is non-null here because both callers return or throw earlier when it is null.
        helper.RegisterCache(_msal!.UserTokenCache);
        _cacheRegistered = true;
    }

    /// Sign-in token for the evnerix.live API audience.
    public async Task<AuthenticationResult> AcquireTokenAsync(bool allowInteractive, CancellationToken ct)
    {
        if (_msal is null)
            throw new InvalidOperationException("Not using the evnerix.live service.");

        await EnsureCacheAsync();
        var scopes = new[] { _options.ApiScope };
        // Only the first cached account is tried; with none cached, the silent attempt is skipped.
        var account = (await _msal.GetAccountsAsync()).FirstOrDefault();

        if (account is not null)
        {
            try
            {
                // Uses or refreshes the cached token; if interaction is needed and allowed, the
                // exception is swallowed and the browser flow below runs, otherwise it propagates.
                return await _msal.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
            }
            catch (MsalUiRequiredException) when (allowInteractive)
            {
                // fall through to the browser
            }
        }
        else if (!allowInteractive)
        {
            // Non-interactive callers get the same exception type a failed silent attempt raises,
            // so both cases can be handled alike.
            throw new MsalUiRequiredException("no_account", "Not signed in to evnerix.live.");
        }

        // Reached when interaction is allowed and either no account is cached or silent
        // acquisition needed the UI; it uses the system browser.
        return await _msal.AcquireTokenInteractive(scopes).WithUseEmbeddedWebView(false).ExecuteAsync(ct);
    }

    public async Task SignOutAsync()
    {
        if (_msal is null)
            return;

        await EnsureCacheAsync();
        // With every account removed, the next silent request finds none and throws.
        foreach (var account in await _msal.GetAccountsAsync())
            await _msal.RemoveAsync(account);
        Current = null;
    }

    public async Task<AccountInfo> RefreshAsync(CancellationToken ct)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, "v1/me", ct);
        using var response = await _http.SendAsync(request, ct);
        // A non-success status throws and leaves Current unchanged.
        response.EnsureSuccessStatusCode();
        Current = await response.Content.ReadFromJsonAsync<AccountInfo>(ct)
                 ?? throw new InvalidOperationException("Empty response from evnerix.live.");
        return Current;
    }

    public async Task<SpeechToken> GetSpeechTokenAsync(CancellationToken ct)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, "v1/speech/token", ct);
        using var response = await _http.SendAsync(request, ct);
        // Checked before the generic status check so a lapsed subscription surfaces as
        // SubscriptionException, distinct from other HTTP failures.
        if (response.StatusCode == HttpStatusCode.PaymentRequired)
            throw new SubscriptionException(await response.Content.ReadAsStringAsync(ct));

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SpeechToken>(ct)
            ?? throw new InvalidOperationException("Empty speech token from evnerix.live.");
    }

    /// <summary>
    /// Posts the plan as a JSON object with a plan property.
    /// </summary>
    public Task<string> GetCheckoutLinkAsync(string plan, CancellationToken ct) =>
        GetLinkAsync("v1/billing/checkout", JsonContent.Create(new { plan }), ct);

    public Task<string> GetPortalLinkAsync(CancellationToken ct) =>
        GetLinkAsync("v1/billing/portal", null, ct);

    private async Task<string> GetLinkAsync(string path, HttpContent? body, CancellationToken ct)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, path, ct);
        // A null body sends the POST with no content.
        request.Content = body;
        using var response = await _http.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            // Reads error.message from a JSON error body; any parse or lookup failure leaves
            // message null, giving e.g. "evnerix.live returned 500." instead.
            try { message = JsonDocument.Parse(json).RootElement.GetProperty("error").GetProperty("message").GetString(); }
            catch { /* plain error body */ }
            throw new InvalidOperationException(message ?? $"evnerix.live returned {(int)response.StatusCode}.");
        }

        // GetProperty throws if the success body has no url property.
        return JsonDocument.Parse(json).RootElement.GetProperty("url").GetString()
            ?? throw new InvalidOperationException("No link returned.");
    }

    private async Task<HttpRequestMessage> AuthorizedAsync(HttpMethod method, string path, CancellationToken ct)
    {
        // Never prompts, so API calls made before an interactive sign-in throw
        // MsalUiRequiredException.
        var token = await AcquireTokenAsync(false, ct);
        return new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken) },
        };
    }

    /// The hosted API's account token, for the service's own Azure sign-in.
    public TokenCredential Credential => new ApiCredential(this);

    /// <summary>
    /// Adapts the account sign-in to the Azure SDK TokenCredential contract, so Azure clients
    /// authenticate with the evnerix.live token.
    /// </summary>
    private sealed class ApiCredential(AccountService account) : TokenCredential
    {
        /// <summary>
        /// Blocks on the asynchronous path.
        /// </summary>
        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken ct) =>
            GetTokenAsync(requestContext, ct).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken ct)
        {
            // The requested scopes are ignored; the token is always for the evnerix.live API
            // scope.
            var token = await account.AcquireTokenAsync(false, ct);
            // Passes the MSAL expiry through so the caller knows when to ask again.
            return new AccessToken(token.AccessToken, token.ExpiresOn);
        }
    }
}
