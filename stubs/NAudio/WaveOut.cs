// Stand-in for NAudio's WaveOut (Windows-only, absent from NAudio.Core) on the net10.0 target: the sound card.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>
/// Plays to no device: reads the provider in tenth-of-a-second chunks, paced in real time by its
/// format's AverageBytesPerSecond, to its end; PlaybackStopped follows the end or a Stop.
/// </summary>
public sealed class WaveOut : IDisposable
{
    private IWaveProvider? _provider;
    private volatile CancellationTokenSource? _playing;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

    public void Play()
    {
        var provider = _provider ?? throw new InvalidOperationException("Must call Init first");
        if (_playing != null)
        {
            return;
        }
        var playing = _playing = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            Exception? error = null;
            try
            {
                var perSecond = (double)provider.WaveFormat.AverageBytesPerSecond;
                var buffer = new byte[Math.Max(provider.WaveFormat.BlockAlign, (int)perSecond / 10)];
                var clock = Stopwatch.StartNew();
                long played = 0;
                int read;
                while (!playing.IsCancellationRequested && (read = provider.Read(buffer)) > 0)
                {
                    played += read;
                    var due = TimeSpan.FromSeconds(played / perSecond) - clock.Elapsed;
                    if (due > TimeSpan.Zero)
                    {
                        await Task.Delay(due, playing.Token);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex; }
            _playing = null;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        });
    }

    public void Stop() => _playing?.Cancel();

    public void Dispose() => Stop();
}
