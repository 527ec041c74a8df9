using System;
using System.Globalization;

namespace evneRix.Telemetry;

public static class LapTime
{
    /// <summary>One composition for a lap time on the wire: "1:23.4" above a minute, "45.6s"
    /// under, "none" when there is no time (a new best lap, say). Lap times are SECONDS at both
    /// seams — iRacing gives seconds, and the spectator/sports-racer vocabulary is seconds per
    /// lap ("1:42.7s a lap"); the model must never be asked to do the minutes-and-seconds
    /// arithmetic itself. The seconds are zero-padded to two digits, never padded further.</summary>
    public static string Format(float seconds, int decimals = 1)
    {
        // Zero or negative means no recorded time.
        if (seconds <= 0) return "none";
        var s = Math.Round(seconds, decimals);     // 59.96 → 1:00.0, never "0:60.0"
        var minutes = (int)(s / 60);
        // Splitting after rounding keeps the remainder below 60.
        var rem = s - minutes * 60;
        var frac = decimals > 0 ? "0." + new string('0', decimals) : "0";
        if (minutes <= 0) return rem.ToString(frac, CultureInfo.InvariantCulture) + "s";
        // Padding to decimals + 3 characters keeps two whole-second digits: 65.3 with one decimal
        // gives "1:05.3".
        return $"{minutes}:{rem.ToString(frac, CultureInfo.InvariantCulture).PadLeft(decimals > 0 ? decimals + 3 : 2, '0')}";
    }
}
