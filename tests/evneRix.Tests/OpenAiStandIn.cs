using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace evneRix.Tests;

/// <summary>
/// The loopback Azure OpenAI stand-in (stubs/OpenAiServer) in its own process on a free loopback
/// port: the test project references it, so OpenAiServer.dll (with its runtimeconfig) sits beside
/// the tests and runs with <c>dotnet exec</c>. Its log is kept, so a test can see what was asked.
/// </summary>
public sealed class OpenAiStandIn : IAsyncLifetime
{
    private readonly Process _server = new();
    private readonly List<string> _log = [];

    public string Url { get; } = $"http://127.0.0.1:{HostFixture.FreePort()}";

    /// <summary>The server's log so far, a line at a time.</summary>
    public IReadOnlyList<string> Log { get { lock (_log) return [.. _log]; } }

    /// <summary>Every audio-speech request so far, oldest first: the voice asked for and the input text.</summary>
    public IReadOnlyList<(string Voice, string Input)> Speech => Log
        .Select(l => Regex.Match(l, @"speech [^/]+/(\S+): \S+ \w+ for ""(.*)""$"))
        .Where(m => m.Success).Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();

    public async Task InitializeAsync()
    {
        _server.StartInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { "exec", Path.Combine(AppContext.BaseDirectory, "OpenAiServer.dll"), Url },
            WorkingDirectory = Path.GetTempPath(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _server.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _server.Start();
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        // Ready once it takes a connection.
        var uri = new Uri(Url);
        for (var clock = Stopwatch.StartNew(); ; await Task.Delay(100))
        {
            if (_server.HasExited || clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new InvalidOperationException($"The OpenAI stand-in didn't start:\n{string.Join("\n", Log)}");
            using var probe = new TcpClient();
            try { await probe.ConnectAsync(uri.Host, uri.Port); return; }
            catch (SocketException) { }
        }
    }

    public async Task DisposeAsync()
    {
        if (!_server.HasExited) _server.Kill(entireProcessTree: true);
        await _server.WaitForExitAsync();
        _server.Dispose();
    }
}
