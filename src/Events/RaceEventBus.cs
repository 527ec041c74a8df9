using System.Collections.Generic;
using System.Threading.Channels;

namespace evneRix.Events;

/// <summary>
/// Where detected race events go: a short history for the desk and the scorer, and a queue
/// that hands each event to the commentary.
/// </summary>
public sealed class RaceEventBus
{
    private const int MaxHistory = 100;
    private readonly List<RaceEvent> _history = [];
    private readonly Channel<RaceEvent> _channel = Channel.CreateUnbounded<RaceEvent>();

    /// <summary>Published events, oldest first.</summary>
    public IReadOnlyList<RaceEvent> History
    {
        get { lock (_history) return _history.ToArray(); }
    }

    /// <summary>Each published event, once, for the commentary.</summary>
    public ChannelReader<RaceEvent> Reader => _channel.Reader;

    public void Publish(RaceEvent e)
    {
        lock (_history)
        {
            _history.Add(e);
            if (_history.Count > MaxHistory) _history.RemoveAt(0);
        }
        _channel.Writer.TryWrite(e);
    }
}
