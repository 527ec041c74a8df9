using System.Collections.Generic;

namespace evneRix.Telemetry;

/// <summary>Weather-derived track/conditions observables off the Telemetry buffer (build + wetness +
/// precipitation + skies). The values are the ground truth; the agent must not invent a weather
/// cause for a flag or pace change when these are flat.</summary>
public sealed record Conditions(
    float AirTemp,
    float TrackTemp,
    /// <summary>SDK TrackWetness enum: 1 = dry, 7 = extremely wet. 0 = unknown.</summary>
    int TrackWetness,
    /// <summary>SDK Precipitation: 0..1 (rain intensity).</summary>
    float Precipitation,
    /// <summary>SDK Skies enum: 0 clear, 1 partly cloudy, 2 mostly cloudy, 3 overcast.</summary>
    int Skies,
    float WindSpeed,
    bool DeclaredWet,
    float Humidity)
{
    static readonly string[] WetnessNames =
    {
        "unknown", "dry", "mostly dry", "very lightly wet", "lightly wet", "moderately wet", "very wet", "extremely wet",
    };
    static readonly string[] SkiesNames = { "clear", "partly cloudy", "mostly cloudy", "overcast" };

    /// <summary>
    /// Anything outside 0..7 reads as "unknown" rather than throwing on the index.
    /// </summary>
    public string Wetness => TrackWetness is >= 0 and < 8 ? WetnessNames[TrackWetness] : "unknown";
    /// <summary>
    /// An out-of-range Skies gives an empty string, which Describe takes as "leave the sky out".
    /// </summary>
    public string Sky => Skies is >= 0 and < 4 ? SkiesNames[Skies] : "";

    /// <summary>One-line human summary for REQUEST mode — what the race had OBSERVABLY done weatherwise.</summary>
    public string Describe()
    {
        // Both temperatures are always reported, so the summary is never empty.
        var parts = new List<string> { $"air {AirTemp:0}°C", $"track surface {TrackTemp:0}°C" };
        if (Sky.Length > 0) parts.Add($"{Sky} skies");
        // Wetness 0 (unknown) is left out of the summary, but a known dry track is still reported.
        if (TrackWetness > 0) parts.Add($"track {Wetness}");
        // Precipitation is a 0..1 fraction shown as a percent: 0.35 gives "rain 35%". The 0.01
        // floor drops trace readings.
        if (Precipitation > 0.01) parts.Add($"rain {Precipitation * 100:0}%");
        if (DeclaredWet) parts.Add("race declared wet");
        // For example, 5 m/s gives "wind 18 km/h".
        if (WindSpeed > 0.5) parts.Add($"wind {WindSpeed * 3.6:0} km/h");  // m/s → km/h
        if (Humidity > 0) parts.Add($"humidity {Humidity * 100:0}%");
        return string.Join(", ", parts);
    }
}
