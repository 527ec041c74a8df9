using System.IO;
using System.Text.Json;
using evneRix.Telemetry;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace evneRix.Dashboard;

/// <summary>The track outline for the broadcast overlays, learned in the race itself.</summary>
/// <remarks>While the car is on track the position is integrated from speed and heading, and one
/// completed lap is traced back against lap distance into a map at a fixed 400 segments, which
/// every overlay samples the same way.</remarks>
public sealed record TrackMap(int TrackId, string Config, double LengthMeters, float[][] Points);

/// <summary>
/// Learns only while no map exists for the current key; once a map is saved or loaded, every
/// snapshot is ignored until Reset or a track change.
/// </summary>
public sealed class TrackMapService(RaceState state, ILogger<TrackMapService> logger) : IHostedService
{
   /// <summary>
   /// Every overlay samples this many points, so changing it changes the shape of every newly saved
   /// map.
   /// </summary>
   const int Resolution = 400;
   // Next to the executable.
   static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "tracks");

   /// <summary>
   /// Bumped whenever the map is learned or reset, so readers can tell that Current may have
   /// changed.
   /// </summary>
   public int Version { get; private set; }

   /// <summary>
   /// Track id plus the sanitized config, e.g. id 42 with config "Full Course" gives
   /// "42_Full_Course".
   /// </summary>
   public string Key => $"{state.TrackId}_{Sanitize(state.TrackConfig)}";

   readonly Lock _lock = new();
   /// <summary>
   /// Lap fraction with the integrated position; reset at every start-line crossing and always
   /// begins with (0, 0, 0).
   /// </summary>
   readonly List<(float pct, double x, double y)> _samples = [];
   string? _cachedKey;
   TrackMap? _cached;

   // The integration: position in metres from the lap's start line, where the car is pointing.
   double _lastTime = -1;
   /// <summary>
   /// -1 means no earlier frame has been seen, so the first frame cannot look like a crossing.
   /// </summary>
   float _lastPct = -1;
   double _x, _y;
   bool _recording;

   public Task StartAsync(CancellationToken cancellationToken)
   {
      state.SnapshotUpdated += OnSnapshot;
      return Task.CompletedTask;
   }

   // Symmetric with StartAsync: the host stops this service on a clean exit, and an event handler
   // must not outlive whatever raised it.
   public Task StopAsync(CancellationToken cancellationToken)
   {
      state.SnapshotUpdated -= OnSnapshot;
      return Task.CompletedTask;
   }

   /// <summary>The map for the car you're in, or null while we haven't driven the lap yet.</summary>
   public TrackMap? Current
   {
      get
      {
         lock (_lock)
         {
            // This is read per frame, but the answer only changes with the track or when a map is
            // learned, so the file is read once per key.
            string key = Key;
            // A miss, including a missing file, is cached as null for this key, so the disk is
            // read again only when the key changes or Reset clears it.
            if (_cachedKey != key)
            {
               _cachedKey = key;
               _cached = Load(key);
            }
            return _cached;
         }
      }
   }

   /// <summary>Forgets the saved map for the current track and learns it again from scratch —
   /// for when the stored one went wrong.</summary>
   public void Reset()
   {
      lock (_lock)
      {
         string path = PathFor(Key);
         if (File.Exists(path))
            File.Delete(path);
         _cachedKey = null;
         _cached = null;
         _recording = false;
         // Bumped after the file is gone, so a reader that sees the new Version gets no stale map.
         Version++;
      }
      logger.LogInformation("Track map reset; drive a clean lap to relearn it");
   }

   void OnSnapshot(RaceSnapshot snap)
   {
      PlayerSample? p = snap.Player;
      // Current takes _lock itself, so it is checked before the scope below is entered.
      if (p is null || state.TrackId == 0 || Current is not null)
         return;

      using var _ = _lock.EnterScope();
      double dt = snap.SessionTime - _lastTime;

      // Reset across an adjustment, or the car teleports and the loop closes with an error no
      // smoothing afterwards can honestly remove.
      bool valid = p.OnTrack && !p.OnPitRoad && p.Speed > 1f && dt > 0 && dt < 0.5;

      // Wrapping from above 90% to below 10% of the lap counts as passing the start line.
      bool crossing = _lastPct > 0.9f && p.LapDistPct < 0.1f;
      // A backwards step of more than 1% that is not a crossing is treated as a position jump, not
      // driving.
      bool adjusted = !crossing && p.LapDistPct < _lastPct - 0.01f;
      // Time and pct are updated even on frames that get rejected, so the next frame's dt and
      // crossing test compare against this one.
      _lastTime = snap.SessionTime;

      float prevPct = _lastPct;
      _lastPct = p.LapDistPct;

      if (!valid || adjusted)
      {
         // Any gap or jump drops the current lap; recording starts again only at the next
         // crossing.
         _recording = false;
         return;
      }

      if (crossing)
      {
         // Finish the lap in progress first.
         if (_recording) TryFinish();
         // Reset only after TryFinish, which reads _samples before they are cleared.
         _recording = true;
         _samples.Clear();
         _x = _y = 0;
         _samples.Add((0, 0, 0));
      }

      // Two reasons not to integrate this frame: not recording, or not knowing where the
      // previous frame was in the lap.
      if (!_recording || prevPct < 0)
         return;

      // Dead reckoning: distance is speed × dt, split along the heading; Yaw is used in radians.
      _x += p.Speed * Math.Cos(p.Yaw) * dt;
      _y += p.Speed * Math.Sin(p.Yaw) * dt;
      _samples.Add((p.LapDistPct, _x, _y));
   }

   void TryFinish()
   {
      // A lap counts only with at least 100 samples and a last sample past 95%, so partial laps
      // are never saved.
      if (_samples.Count < 100 || _samples[^1].pct < 0.95f)
         return;

      // Close the loop so it ends where it began — spread the end-point drift over the lap
      // pro-rata.
      var last = _samples[^1];
      // Each point is shifted by the end drift scaled by its pct, e.g. an end at (20, -10) moves
      // the halfway point by (-10, 5), so the last point lands near the origin.
      var closed = _samples.Select(s => (s.pct, x: s.x - last.x * s.pct, y: s.y - last.y * s.pct))
         .ToList();
      // Pins the loop closed at 100%, which also gives the resampler a point above every target
      // pct.
      closed.Add((1f, 0, 0));

      float[][] pts = new float[Resolution][];
      int k = 0;
      for (int i = 0; i < Resolution; i++)
      {
         float pct = i / (float)Resolution;
         while (k < closed.Count - 2 && closed[k + 1].pct < pct) k++;
         var a = closed[k];
         var b = closed[k + 1];
         // Equal pcts would divide by zero, so f falls back to 0 there; the clamp keeps f between
         // the segment's end points.
         float f = b.pct > a.pct ? Math.Clamp((pct - a.pct) / (b.pct - a.pct), 0, 1) : 0;
         pts[i] = [(float)(a.x + (b.x - a.x) * f), (float)(a.y + (b.y - a.y) * f)];
      }

      var map = new TrackMap(state.TrackId, state.TrackConfig, state.TrackLengthMeters, pts);
      try
      {
         Directory.CreateDirectory(Folder);
         File.WriteAllText(PathFor(Key), JsonSerializer.Serialize(map));
         // Set only after the write succeeds, so a failed save leaves learning running on the next
         // lap.
         _cachedKey = Key;
         _cached = map;
         Version++;
         logger.LogInformation("Learned track map for {Track} ({Config})", state.TrackName, state.TrackConfig);
      }
      catch (Exception e)
      {
         logger.LogWarning(e, "Failed to save track map");
      }
   }

   TrackMap? Load(string key)
   {
      try
      {
         string path = PathFor(key);
         return File.Exists(path)
            ? JsonSerializer.Deserialize<TrackMap>(File.ReadAllText(path))
            : null;
      }
      catch (Exception e)
      {
         logger.LogWarning(e, "Failed to load track map {Key}", key);
         // An unreadable or corrupt file counts as no map, and learning starts over.
         return null;
      }
   }

   static string PathFor(string key) => Path.Combine(Folder, key + ".json");

   // Not a security rule — just keeps the track config usable as part of a file name.
   static string Sanitize(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}
