namespace evneRix.Config;

/// <summary>Settings for the broadcast web dashboard.</summary>
public sealed class DashboardOptions
{
   /// <remarks>The port is fixed so a browser source or a tablet always finds it without being
   /// told.</remarks>
   public string Url { get; set; } = "http://localhost:5050";

   /// <summary>Open the dashboard in the default browser when the plugin starts.</summary>
   public bool OpenBrowser { get; set; }
}
