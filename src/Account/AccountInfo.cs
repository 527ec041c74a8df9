namespace evneRix.Account;

/// The caller's evnerix.live subscription, as reported by GET /v1/me.
public sealed record AccountInfo(string UserId,
                                 string? Email,
                                 bool Active,
                                 bool CanBroadcast,
                                 string Plan,
                                 string PlanName,
                                 string Status,
                                 DateTimeOffset? PeriodEnd,
                                 double UsedHours,
                                 double IncludedHours,
                                 string? MinAppVersion,
                                 string? SubscribeUrl,
                                 bool Paid = false,
                                 double OverageHours = 0,
                                 double MaxOverageHours = 0);
