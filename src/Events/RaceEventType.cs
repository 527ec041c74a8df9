/*
 * Enumerates the kinds of race events, covering starts, position changes, pit and track incidents,
 * flags, qualifying progress, weather and closing.
 */
namespace evneRix.Events;

public enum RaceEventType
{
    RaceStart,
    Overtake,
    Battle,
    LeaderChange,
    PitIn,
    PitOut,
    OffTrack,
    Stopped,
    Flag,
    FinalLap,
    Finish,
    Crash,
    Incident,
    PaceCar,
    FinishLine,
    RaceSummary,
    RaceUpdate,
    ParadeLap,
    GridRow,
    QualifyingChange,
    QualifyingClock,
    QualifyingLastChance,
    QualifyingResult,
    Weather,
    Closing,
}
