namespace evneRix.Dashboard;

/// <summary>
/// The active camera shot, as reported to the dashboard.
/// </summary>
/// <param name="CarIdx">Car the camera is on.</param>
/// <param name="CameraGroup">Camera group in use.</param>
/// <param name="Reason">Why this shot was chosen.</param>
/// <param name="Source">What chose the shot.</param>
/// <param name="StartedAt">When the shot started.</param>
public sealed record ShotInfo(int CarIdx, string CameraGroup, string Reason, string Source, DateTime StartedAt);
