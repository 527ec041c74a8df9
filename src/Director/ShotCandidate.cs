/*
 * Holds one scored car to show; OtherCarIdx -1 means no rival.
 */
using evneRix.Events;

namespace evneRix.Director;

public sealed record ShotCandidate(int CarIdx, double Score, string Reason, RaceEventType? EventType,
                                   int OtherCarIdx = -1, bool Interrupt = true);
