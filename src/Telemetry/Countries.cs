using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace evneRix.Telemetry;

/// <summary>Two-letter country codes for the country names iRacing gives as a driver's flair, from .NET's own region data.</summary>
public static class Countries
{
    static readonly Lazy<Dictionary<string, string>> ByName = new(() => CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        .Select(c => { try { return new RegionInfo(c.Name); } catch (ArgumentException) { return null; } })
        .OfType<RegionInfo>()
        .GroupBy(r => r.EnglishName, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().TwoLetterISORegionName, StringComparer.OrdinalIgnoreCase));

    /// <summary>The code for a flair's country name ("Germany" gives "DE"); empty when the name is no country.</summary>
    public static string CodeFor(string? flairName) =>
        flairName is { Length: > 0 } name && ByName.Value.TryGetValue(name.Trim(), out var code) ? code : "";
}
