namespace evneRix.Config;

/// <summary>Thresholds for the camera director.</summary>
public sealed class DirectorOptions
{
   /// <summary>Normal-case floor before another cut, in seconds.</summary>
   public double MinShotSeconds { get; set; } = 12;

   /// <summary>Normal-case ceiling for a shot, in seconds.</summary>
   public double MaxShotSeconds { get; set; } = 45;

   /// <summary>Shorter floor for an urgent cut, in seconds.</summary>
   public double UrgentMinShotSeconds { get; set; } = 5;

   /// <summary>How far above the kept shot's score, in score points, a switch must be.</summary>
   public double SwitchScoreMargin { get; set; } = 10;

   /// <summary>How long an incident camera claim stays held, in seconds.</summary>
   public double IncidentHoldSeconds { get; set; } = 6;

   /// <summary>How long to hold the shot after a commentary line, in seconds.</summary>
   public double PostCommentaryHoldSeconds { get; set; } = 10;

   /// <summary>A gap below this, in seconds, counts as a battle.</summary>
   public float BattleGapSeconds { get; set; } = 1;

   /// <summary>
   /// A threshold and margins for interrupting the current shot, on the same scale as shot interest
   /// scores.
   /// </summary>
   public double MinInterruptInterest { get; set; } = 40;
   public double InterruptMargin { get; set; } = 5;
   /// <summary>
   /// A replay uses its own, larger margin than a live shot.
   /// </summary>
   public double ReplayInterruptMargin { get; set; } = 10;

   /// <summary>How often, in seconds, the AI override is consulted.</summary>
   public double AiOverrideIntervalSeconds { get; set; } = 30;

   /// <summary>Master switch for the AI override.</summary>
   public bool EnableAiOverride { get; set; } = true;
}
