using System.Collections.Generic;

namespace evneRix.Telemetry;

/// <summary>
/// One entry in the driver map.
/// </summary>
/// <param name="CarIdx">Per-driver car index.</param>
/// <param name="Name">Display name.</param>
/// <param name="CarNumber">
/// Race number rendered as a string. This keeps any padding or suffix; prefer it for display.
/// </param>
/// <param name="CarNumberRaw">Numeric race number.</param>
/// <param name="TeamName">Team name.</param>
/// <param name="CarClass">Display name of the class the car is assigned to.</param>
/// <param name="IsPaceCar">True for the safety-car slot.</param>
/// <param name="IsSpectator">True if the entry belongs to a non-racing user.</param>
public sealed record DriverInfo(
    int CarIdx,
    string Name,
    string CarNumber,
    int CarNumberRaw,
    string TeamName,
    string CarClass,
    bool IsPaceCar,
    bool IsSpectator,
    string ClassColor = "",
    int IRating = 0,
    string License = "",
    float EstLapTime = 0f,
    string CarName = "",
    string Country = "",
    string CountryCode = "",
    int Incidents = -1,
    IReadOnlyList<string>? CarColors = null,
    IReadOnlyList<string>? HelmetColors = null,
    IReadOnlyList<string>? NumberColors = null);
