// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech, not served here): SpeechConfig.
namespace Microsoft.CognitiveServices.Speech;

/// <summary>How a synthesizer reaches the service: a subscription key or an authorization token, and a region.</summary>
public sealed class SpeechConfig
{
    private SpeechConfig(string key, string token, string region) => (SubscriptionKey, AuthorizationToken, Region) = (key, token, region);

    public string SubscriptionKey { get; }
    public string AuthorizationToken { get; set; }
    public string Region { get; }

    public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new(subscriptionKey, "", region);

    public static SpeechConfig FromAuthorizationToken(string authorizationToken, string region) => new("", authorizationToken, region);
}
