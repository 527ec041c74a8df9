/*
 * Positional records that hold dashboard state: relative gaps, camera shots, on-air text, scored
 * candidates, events and spoken lines.
 */
using System;
using System.Collections.Generic;

namespace evneRix.Dashboard;

// Immutable DTOs describing the dashboard state.

public sealed record RelativeView(int CarIdx, double DeltaPct, double DeltaMeters, double DeltaSeconds, int Laps = 0);

public sealed record ShotView(int CarIdx, string Camera, string Reason, string Source, double Seconds);

/// <summary>
/// Record equality compares Subjects by reference, so two views whose lists hold equal items still
/// differ.
/// </summary>
public sealed record OnAirView(string Text, IReadOnlyList<int> Subjects, bool Speaking, double AgeSeconds, string Speaker, int Seat);

/// <summary>
/// Omitting the last two arguments gives Interest 0 and Interrupt true.
/// </summary>
public sealed record CandidateView(int CarIdx, double Score, string Reason, string Type,
                                   double Interest = 0, bool Interrupt = true);

public sealed record EventView(string Type, int Priority, string Description, int CarIdx, int OtherCarIdx, DateTime At);

public sealed record LineView(string Text, IReadOnlyList<int> Subjects, DateTime At);
