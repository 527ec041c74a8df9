namespace evneRix.Config;

/// <summary>The REST service this League's content ships through, and the sign-in settings
/// used to reach it.</summary>
public sealed class ServiceOptions
{
   /// <summary>Base URL of the REST service.</summary>
   public string ApiUrl { get; set; } = "";

   /// <summary>Microsoft identity authority, e.g.
   /// "https://login.microsoftonline.com/&lt;tenant&gt;/v2.0".</summary>
   public string Authority { get; set; } = "";
   /// <summary>
   /// App registration used with Authority to sign in and ask for ApiScope.
   /// </summary>
   public string ClientId { get; set; } = "";
   public string ApiScope { get; set; } = "";

   /// <summary>Page the "Account" link opens to sign in or manage a subscription.</summary>
   public string AccountUrl { get; set; } = "https://broadcast-account.example/account";

   /// <summary>The update feed root; blank leaves the updater unwired.</summary>
   public string UpdateUrl { get; set; } = "";

   /// <summary>
   /// Unset, the default value falls through to the key-based check in IsHosted.
   /// </summary>
   public ServiceMode Mode { get; set; }

   /// <summary>
   /// Hosted or OwnKeys force the answer; otherwise the setup counts as hosted only when no Azure
   /// OpenAI key is configured.
   /// </summary>
   public bool IsHosted(AzureOpenAiOptions openAi) => Mode switch
   {
      ServiceMode.Hosted => true,
      ServiceMode.OwnKeys => false,
      _ => string.IsNullOrWhiteSpace(openAi.ApiKey),
   };
}
