// Stand-in for the iRacing SDK wrapper IRSDKSharper (not served by any registry): the int
// constants of iRacing's documented irsdk enums that the callers use.
namespace IRSDKSharper;

public static class IRacingSdkEnum
{
    /// <summary>irsdk_SessionState.</summary>
    public static class SessionState
    {
        public const int Invalid = 0, GetInCar = 1, Warmup = 2, ParadeLaps = 3, Racing = 4, Checkered = 5, CoolDown = 6;
    }

    /// <summary>irsdk_TrkLoc: where a car is.</summary>
    public static class TrkLoc
    {
        public const int NotInWorld = -1, OffTrack = 0, InPitStall = 1, AproachingPits = 2, OnTrack = 3;
    }

    /// <summary>irsdk_RpySrchMode: targets of <see cref="IRacingSdk.ReplaySearch"/>.</summary>
    public static class RpySrchMode
    {
        public const int ToEnd = 1;
    }
}
