namespace evneRix.Dashboard;

/// <summary>
/// One snapshot entry of the replay queue, as reported to the dashboard.
/// </summary>
/// <param name="CarIdx">Queued car.</param>
/// <param name="Cars">Every car involved in the queued event.</param>
/// <param name="Type">Event type.</param>
/// <param name="Description">One line describing the event.</param>
/// <param name="Interest">How interesting the event is rated.</param>
/// <param name="Needed">Target the interest is measured against.</param>
/// <param name="AgeSeconds">How long the event has been queued.</param>
/// <param name="ExpiresInSeconds">Time left until the event expires.</param>
/// <param name="Wait">Label describing what the event is waiting for.</param>
public sealed record ReplayQueueInfo(int CarIdx, IReadOnlyList<int> Cars, string Type, string Description, double Interest, double Needed, double AgeSeconds, double ExpiresInSeconds, string Wait);
