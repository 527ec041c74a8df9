using System.Collections.Concurrent;

namespace evneRix.Telemetry;

/// <summary>A replay position to resume from, valid until the given time.</summary>
public sealed record ReplayResumePoint(int SessionNum, double SessionTime, DateTime Until);
/// <summary>A line noting a notable race event.</summary>
public sealed record StoryNote(
    string Text,
    int Lap,
    double SessionTime,
    IReadOnlyList<int> Cars,
    int Weight,
    bool Mishap,
    DateTime At);
/// <summary>A detected story shape involving one or more cars.</summary>
public sealed record Storyline(
    string Kind,
    string Key,
    IReadOnlyList<int> Cars,
    double Score,
    int Size,
    string Text);
