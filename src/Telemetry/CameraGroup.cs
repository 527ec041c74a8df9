namespace evneRix.Telemetry;

/// <summary>
/// Camera group, parsed from the YAML <c>CameraInfo:</c> block.
/// </summary>
/// <param name="GroupNum">Numeric group ID.</param>
/// <param name="Name">Group name, e.g. <c>"Cockpit"</c>, <c>"Chase"</c>, <c>"TV1"</c>.</param>
/// <param name="IsScenic">True for scenic cameras.</param>
public sealed record CameraGroup(
    int GroupNum,
    string Name,
    bool IsScenic = false);
