/*
 * Defines constants for reading sim telemetry: a coarse race phase, flag bit masks, qualifying run
 * stages, and the integer session-state and track-location codes the sim reports.
 */
namespace evneRix.Telemetry;

public enum RacePhase
{
    Other,
    PreRace,
    Racing,
    PostRace,
}

/// <summary>
/// Flags arrive combined in one bit field, so each is tested by masking, e.g. (flags &amp;
/// FlagBits.Yellow) != 0, and several can be set at once.
/// </summary>
public static class FlagBits
{
    public const uint Checkered = 0x0001;
    public const uint White = 0x0002;
    public const uint Green = 0x0004;
    public const uint Yellow = 0x0008;
    public const uint Red = 0x0010;
    public const uint Blue = 0x0020;
    public const uint Debris = 0x0040;
    public const uint YellowWaving = 0x0100;
    public const uint OneLapToGreen = 0x0200;
    public const uint Caution = 0x4000;
    public const uint CautionWaving = 0x8000;
    public const uint Black = 0x10000;
    public const uint Disqualify = 0x20000;
    public const uint Furled = 0x80000;
    public const uint Repair = 0x100000;
}

public enum QualiRunKind { InPits, OutLap, Flying, Slow, Done }

/// <summary>The sim's session states (irsdk_SessionState).</summary>
public static class SessionState
{
    public const int Invalid = 0, GetInCar = 1, Warmup = 2, ParadeLaps = 3, Racing = 4, Checkered = 5, CoolDown = 6;
}

/// <summary>Where a car is (irsdk_TrkLoc).</summary>
public static class TrackSurface
{
    /// <summary>
    /// NotInWorld is -1, so OffTrack at 0 is a real location rather than an unset value.
    /// </summary>
    public const int NotInWorld = -1, OffTrack = 0, InPitStall = 1, ApproachingPits = 2, OnTrack = 3;
}
