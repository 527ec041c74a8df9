namespace evneRix.Dashboard;

/// <summary>
/// One line of commentary waiting to be played.
/// </summary>
/// <param name="Text">This line's display text.</param>
/// <param name="Subjects">Which car(s) this commentary is about.</param>
/// <param name="Excited">Whether the line is delivered excited.</param>
/// <param name="Speaker">Optional name of who speaks the line.</param>
public sealed record CommentaryLine(string Text,
                                    IReadOnlyList<int> Subjects,
                                    bool Excited = false,
                                    string? Speaker = null)
{
    /// <summary>When this line was created (UTC).</summary>
    public DateTime CreatedAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// Continuations run asynchronously so whoever calls MarkOnAir or MarkDropped does not run
    /// awaiting code inline while it holds its own state.
    /// </summary>
    readonly TaskCompletionSource _onAir = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed once the line goes on air (<see cref="MarkOnAir"/>) or is
    /// dropped (<see cref="MarkDropped"/>).
    /// </summary>
    public Task OnAir => _onAir.Task;
    /// <summary>First air instant (UTC); only the first <see cref="MarkOnAir"/> sets it.</summary>
    public DateTime? AiredAt { get; private set; }

    /// <summary>Stamps <see cref="AiredAt"/> on the first call and completes
    /// <see cref="OnAir"/>; later calls leave the stamp as it is.</summary>
    public void MarkOnAir()
    {
        // Only the first call stamps; later calls, and a call after MarkDropped, keep or add the
        // stamp without failing.
        AiredAt ??= DateTime.UtcNow;
        // TrySetResult makes repeated or racing completions harmless instead of throwing.
        _onAir.TrySetResult();
    }

    /// <summary>
    /// Completed when the line is dropped (<see cref="MarkDropped"/>).
    /// </summary>
    public Task Done => _done.Task;
    readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The line will never be presented: releases anything awaiting
    /// <see cref="OnAir"/> or <see cref="Done"/>.</summary>
    public void MarkDropped()
    {
        // A dropped line also completes OnAir, so waiters on OnAir alone cannot hang; AiredAt
        // stays null, which tells the cases apart.
        _onAir.TrySetResult();
        _done.TrySetResult();
    }
}
