// Stand-in for the iRacing SDK wrapper IRSDKSharper (not served by any registry): the session-info
// YAML as classes, holding just the fields the callers read (names as in iRacing's YAML keys).
namespace IRSDKSharper;

public sealed class IRacingSdkSessionInfo
{
    public WeekendInfoModel? WeekendInfo { get; set; }
    public SessionInfoModel? SessionInfo { get; set; }
    public QualifyResultsInfoModel? QualifyResultsInfo { get; set; }
    public CameraInfoModel? CameraInfo { get; set; }
    public DriverInfoModel? DriverInfo { get; set; }

    public sealed class WeekendInfoModel
    {
        public string? TrackDisplayName { get; set; }
        public string? TrackConfigName { get; set; }
        public string? TrackCity { get; set; }
        public string? TrackCountry { get; set; }
        public int TrackID { get; set; }
        public string? TrackLength { get; set; }
        public string? SimMode { get; set; }
        public int SubSessionID { get; set; }
        public WeekendOptionsModel? WeekendOptions { get; set; }
    }

    public sealed class WeekendOptionsModel
    {
        public string? QualifyScoring { get; set; }
    }

    public sealed class SessionInfoModel
    {
        public List<SessionModel> Sessions { get; set; } = [];
    }

    public sealed class SessionModel
    {
        public int SessionNum { get; set; }
        public string? SessionLaps { get; set; }
        public string? SessionTime { get; set; }
        public int SessionNumLapsToAvg { get; set; }
        public string? SessionType { get; set; }
        public string? SessionName { get; set; }
        public string? SessionTrackRubberState { get; set; }
        public List<PositionModel>? ResultsPositions { get; set; }
        public List<PositionModel>? QualifyPositions { get; set; }
    }

    /// <summary>One row of ResultsPositions, QualifyPositions or QualifyResultsInfo.Results.</summary>
    public sealed class PositionModel
    {
        public int Position { get; set; }
        public int CarIdx { get; set; }
        public int FastestLap { get; set; }
        public float FastestTime { get; set; }
        public int Incidents { get; set; }
    }

    public sealed class QualifyResultsInfoModel
    {
        public List<PositionModel>? Results { get; set; }
    }

    public sealed class CameraInfoModel
    {
        public List<CameraGroupModel>? Groups { get; set; }
    }

    public sealed class CameraGroupModel
    {
        public int GroupNum { get; set; }
        public string? GroupName { get; set; }
        public string? IsScenic { get; set; }
    }

    public sealed class DriverInfoModel
    {
        public int PaceCarIdx { get; set; } = -1;
        public List<DriverModel>? Drivers { get; set; }
    }

    public sealed class DriverModel
    {
        public int CarIdx { get; set; }
        public string? UserName { get; set; }
        public string? TeamName { get; set; }
        public string? CarNumber { get; set; }
        public int CarNumberRaw { get; set; }
        public string? CarScreenName { get; set; }
        public string? CarScreenNameShort { get; set; }
        public string? CarClassShortName { get; set; }
        public string? CarClassColor { get; set; }
        public float CarClassEstLapTime { get; set; }
        public int CarIsPaceCar { get; set; }
        public int IsSpectator { get; set; }
        public int IRating { get; set; }
        public string? LicString { get; set; }
        public int FlairID { get; set; }
        public string? FlairName { get; set; }
        public string? ClubName { get; set; }
        public int CurDriverIncidentCount { get; set; }
        public int TeamIncidentCount { get; set; }
        public string? CarDesignStr { get; set; }
        public string? HelmetDesignStr { get; set; }
        public string? CarNumberDesignStr { get; set; }
    }
}
