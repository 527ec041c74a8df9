// Stand-in for the iRacing SDK wrapper IRSDKSharper (not served by any registry) and for the sim
// behind it: it plays a recorded session instead of reading the sim's shared memory.
namespace IRSDKSharper;

public sealed class IRacingSdk
{
    /// <summary>The arguments are the wrapper's options; the stand-in has none to set.</summary>
    public IRacingSdk(bool throwYamlExceptions = false, bool enableSessionInfo = true, bool enableLog = false, object? options = null) { }

    /// <summary>Telemetry frames (at 60 a second) per OnTelemetryData: 6 gives ten a second.</summary>
    public int UpdateInterval { get; set; } = 1;

    public IRacingSdkData Data { get; } = new();

    public event Action? OnConnected;
    public event Action? OnDisconnected;
    public event Action? OnSessionInfo;
    public event Action? OnTelemetryData;
    public event Action<Exception>? OnException;

    public void Start() { }
    public void Stop() { }

    /// <summary>Plays the replay at <paramref name="speed"/>, or at 1/(speed+1) in slow motion; 0 pauses.</summary>
    public void ReplaySetPlaySpeed(int speed, bool slowMotion) { }
    public void ReplaySearchSessionTime(int sessionNum, int sessionTimeMS) { }
    /// <summary>Moves the replay as <see cref="IRacingSdkEnum.RpySrchMode"/> says.</summary>
    public void ReplaySearch(int mode) { }
    /// <summary>Shows the car in race position <paramref name="position"/> on camera group <paramref name="group"/>.</summary>
    public void CamSwitchPos(int position, int group, int camera = 0) { }
    /// <summary>Shows the car with number <paramref name="carNumber"/> (CarNumberRaw) on camera group <paramref name="group"/>.</summary>
    public void CamSwitchNum(int carNumber, int group, int camera = 0) { }
}
