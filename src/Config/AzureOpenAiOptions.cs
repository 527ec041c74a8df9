namespace evneRix.Config;

/// <summary>
/// Configuration for the Azure OpenAI deployment.
/// </summary>
public sealed class AzureOpenAiOptions
{
   /// <summary>"https://myresource.openai.azure.com"</summary>
   public string Endpoint { get; set; } = "";
   /// <summary>
   /// Left blank, IsHosted in ServiceOptions treats the setup as hosted unless Mode says otherwise.
   /// </summary>
   public string ApiKey { get; set; } = "";
   /// <summary>
   /// The deployment name configured on the Azure OpenAI resource.
   /// </summary>
   public string Deployment { get; set; } = "gpt-5-mini";

   /// <summary>Local cap on the calls that may be made in one minute.</summary>
   public int MaxCallsPerMinute { get; set; } = 20;
}
