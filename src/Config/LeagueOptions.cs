namespace evneRix.Config;

/// <summary>
/// Per-league identity and broadcast pacing.
/// </summary>
public sealed class LeagueOptions
{
   /// <summary>
   /// Optional, so null means no path is set.
   /// </summary>
   public string? TranscriptPath { get; set; }

   /// <summary>Display name of this League/season — shown in the broadcast UI.</summary>
   public string Name { get; set; } = "";

   /// <summary>Who the League is, in one or two sentences.</summary>
   public string? Persona { get; set; }

   /// <summary>The commentator's name.</summary>
   public string CommentatorName { get; set; } = "Monkey";

   /// <summary>The season or event this League is running.</summary>
   public string Season { get; set; } = "";

   /// <summary>The headline for the current session, e.g. "Race 2".</summary>
   public string SessionTitle { get; set; } = "";

   /// <summary>How often, in minutes, a race update is offered.</summary>
   public double RaceUpdateMinutes { get; set; } = 8;

   /// <summary>Gap filler: commentary after this many seconds of silence.</summary>
   public double IdleCommentarySeconds { get; set; } = 50;

   /// <summary>
   /// Interval in seconds, alongside IdleCommentarySeconds.
   /// </summary>
   public double StorylineSeconds { get; set; } = 80;

   /// <summary>Minimum gap between two lines, in seconds.</summary>
   public double MinLineGapSeconds { get; set; } = 10;

   /// <summary>Show instant replays of notable moments.</summary>
   public bool InstantReplays { get; set; } = true;

   /// <summary>Don't show another instant replay within this many seconds of the last one.</summary>
   public double ReplayCooldownSeconds { get; set; } = 60;

   /// <summary>Hard cap on instant replays in a row without a regular (non-replay) line between
   /// them.</summary>
   public int MaxReplaysInARow { get; set; } = 3;

   /// <summary>Replay passes.</summary>
   public bool ReplayPasses { get; set; } = true;

   /// <summary>Replay highlights.</summary>
   public bool HighlightReplays { get; set; } = true;

   /// <summary>How often, in seconds, the timing screen is shown.</summary>
   public double GridRowSeconds { get; set; } = 12;

   /// <summary>Events older than this, in seconds, are not reported.</summary>
   public double EventMaxAgeSeconds { get; set; } = 5;

   /// <summary>Distance in metres within which a car counts as on screen.</summary>
   public double OnScreenRangeMeters { get; set; } = 150;

   /// <summary>An instant replay starts this many seconds before the moment it shows.</summary>
   public double ReplayLeadInSeconds { get; set; } = 10;

   /// <summary>Broadcast-voice pronunciation overrides — e.g. "Sonoma": "SAW-no-mah".</summary>
   public Dictionary<string, string> Pronunciations { get; set; } = new();

   /// <summary>Notes for the post-race coverage.</summary>
   public string PostRaceNotes { get; set; } = "";
}
