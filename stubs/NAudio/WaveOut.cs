// Stand-in for NAudio's WaveOut (Windows-only, absent from NAudio.Core) on the net10.0 target: the sound card.
namespace NAudio.Wave;

public sealed class WaveOut : IDisposable
{
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => throw new NotImplementedException();

    public void Play() => throw new NotImplementedException();

    public void Stop() => PlaybackStopped?.Invoke(this, new StoppedEventArgs());

    public void Dispose() { }
}
