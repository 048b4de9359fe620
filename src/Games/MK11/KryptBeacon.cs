using System;
using System.Globalization;
using MK11AccessKit.Core;

namespace MK11AccessKit.Games.MK11;

/// <summary>
/// Pathfinding beacon for Krypt chests, coins and pots. Pans a soft
/// sound toward the nearest target, louder and faster as you get closer,
/// and speaks a bearing when the target changes or you drift well off
/// the line. Turn toward the sound until it sits dead centre, then walk
/// until arrival (~280 units).
/// It re-reads the object list every few seconds, which is not free,
/// so it stays off by default.
/// </summary>
internal sealed class KryptBeacon
{
    private readonly KryptWorld _world = new();
    private readonly System.Collections.Generic.List<KryptWorld.Sphere> _objects = new();
    private int _frame, _logTick;
    private int _lastTargetIndex = -1;
    private float _lastSpokenDist = -1f;
    private float _pingTimer;
    private int _noPosFrames;
    private readonly System.Collections.Generic.List<(float x, float y)> _visited = new();
    private const float VisitedRadius = 32f; // a few units of noise in a re-read still match, while a neighbour a little further off is not marked with it

    public bool Enabled { get; set; }

    /// <summary>
    /// Give up on the object being ranged to right now and mark it done,
    /// so a walled-off one stops grabbing the beacon. The player uses this
    /// when the sound is not worth chasing.
    /// </summary>
    public void SkipCurrentTarget()
    {
        // The index can outlive a refresh of _objects, so it is range-checked; after a refresh it
        // may point at a different object.
        if (_lastTargetIndex >= 0 && _lastTargetIndex < _objects.Count)
        {
            var v = _objects[_lastTargetIndex];
            MarkVisited(v.X, v.Y);
        }
        _lastTargetIndex = -1;
        _lastSpokenDist = -1f;
        _pingTimer = 0f;
        PendingSpeech = "skipped";
    }

    /// <summary>Drop the list of objects already reached, so they are hunted again.</summary>
    public void ResetVisited()
    {
        _visited.Clear();
        _lastTargetIndex = -1;
        _lastSpokenDist = -1f;
        PendingSpeech = "all objects reset";
    }

    /// <summary>
    /// Remembers a reached or skipped object so the beacon moves on to the
    /// next one instead of locking back onto it.
    /// </summary>
    private void MarkVisited(float x, float y)
    {
        foreach (var (vx, vy) in _visited)
        {
            var ddx = vx - x; var ddy = vy - y;
            // Points within the radius of an existing entry count as the same object, so repeated
            // skips or arrivals do not grow the list.
            if (ddx * ddx + ddy * ddy < VisitedRadius * VisitedRadius) return;
        }
        _visited.Add((x, y));
        Logger.Info("Beacon", $"marked done: ({x:F0},{y:F0}); {_visited.Count} done");
    }

    private bool IsVisited(float x, float y)
    {
        foreach (var (vx, vy) in _visited)
        {
            var ddx = vx - x; var ddy = vy - y;
            if (ddx * ddx + ddy * ddy < VisitedRadius * VisitedRadius) return true;
        }
        return false;
    }

    /// <summary>
    /// Words for the blind user, separate from the sound: which object
    /// you are now heading for, and where it lies.
    /// </summary>
    public string? PendingSpeech { get; private set; }
    /// <summary>
    /// Returns an empty string when nothing is waiting and clears the queue, so each phrase is
    /// spoken once.
    /// </summary>
    public string TakeSpeech() { var s = PendingSpeech ?? ""; PendingSpeech = null; return s; }

    // Soft and slow-pinging: a close-by chest should read as present, not
    // shout over the fight.
    private const float MaxRange = 3000f;     // beyond this the beacon stays silent
    private const float ArriveRange = 280f;   // close enough to grab it
    private const float FullPanOffset = 1200f; // lateral offset that reads as hard left/right (linear, no easing)
    private const float FullPitchOffset = 400f; // height offset that reads as pitched to the semitone cap
    private const float MaxSemitones = 7f;
    private const float PingIntervalFar = 1.9f;   // seconds between pings at max range
    private const float PingIntervalNear = 0.16f; // at arrival range — a near-continuous rapid ping
    private const float MinAudible = 0.45f;       // level a ping starts from, at maximum range
    private const int RefreshEveryFrames = 240;   // ~4 s at 60 fps


    /// <summary>
    /// `(x, y)` on the player HUD, e.g. `Player 1 (1658, 15328)`.
    /// Fallback when the transform read does not apply. Parsed by
    /// scanning rather than Regex, since it runs every frame.
    /// </summary>
    internal static bool TryParseCoords(string? s, out float x, out float y)
    {
        x = y = 0f;
        if (string.IsNullOrEmpty(s)) return false;
        int open = s.IndexOf('('), comma = s.IndexOf(','), close = s.IndexOf(')');
        // Needs the bracket, comma and closing bracket in that order; only the first of each is
        // used.
        if (open < 0 || comma < open || close < comma) return false;
        return float.TryParse(s.AsSpan(open + 1, comma - open - 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(s.AsSpan(comma + 1, close - comma - 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }

    /// <summary>
    /// Driven every frame. <paramref name="hudCoords"/> is the HUD read,
    /// kept only as a fallback: the player struct gives us height too, so
    /// we can pitch up and down.
    /// </summary>
    public void Update(SonarAudio sonar, string? hudCoords, float dt)
    {
        if (sonar is null || !Enabled) return;

        float px, py, pz;
        bool have3d = _world.TryReadPlayer(out var p);
        if (have3d) { px = p.X; py = p.Y; pz = p.Z; }
        else
        {
            // Logs once, on the 120th frame in a row without a position, rather than every frame;
            // any later good read resets the count.
            if (!TryParseCoords(hudCoords, out px, out py)) { if (++_noPosFrames == 120) Logger.Info("Beacon", $"no player position (transform and HUD both unusable, last coords '{hudCoords ?? "null"}')"); return; }
            pz = 0f;
        }
        _noPosFrames = 0;

        // _frame starts at 0, so the first enabled frame gives 1 and reads the list at once, then
        // every 240 frames after. An empty list is re-read every frame until objects appear.
        if (++_frame % RefreshEveryFrames == 1 || _objects.Count == 0)
        {
            _objects.Clear();
            _world.TryReadSpheres(_objects, out _, out _);
        }

        int best = -1; float bestDist = float.MaxValue;
        for (int i = 0; i < _objects.Count; i++)
        {
            // Already-reached objects stay in the world, unharvestable. Without this the
            // beacon re-locks onto the same one forever - its "arrival" reset only clears
            // the lock, so the next Update() picks it straight back up.
            if (IsVisited(_objects[i].X, _objects[i].Y)) continue;
            var dx = _objects[i].X - px; var dy = _objects[i].Y - py;
            var d = MathF.Sqrt(dx * dx + dy * dy);
            if (d < bestDist) { bestDist = d; best = i; }
        }

        if (++_logTick % 60 == 0) Logger.Info("Beacon",
            $"pos=({px:F0},{py:F0},{pz:F0}) src={(have3d ? "xform" : "hud")} " +
            $"objs={_objects.Count} done={_visited.Count} target={best} " +
            $"dist={(best < 0 ? "none" : bestDist.ToString("F0"))}");
        // Resetting the timer makes the first ping play straight away when a target comes back
        // into range.
        if (best < 0 || bestDist > MaxRange) { _pingTimer = 0f; return; }

        // Arrival marks the object done and clears the lock, so the next frame picks the nearest
        // remaining one and announces it as a new target.
        if (bestDist < ArriveRange)
        {
            _pingTimer = 0f;
            MarkVisited(_objects[best].X, _objects[best].Y);
            _lastTargetIndex = -1; _lastSpokenDist = -1f;
            PendingSpeech = "reached it, next";
            return;
        }

        var offX = _objects[best].X - px; var offY = _objects[best].Y - py; var offZ = _objects[best].Z - pz;
        // Pan is the offset across the player's facing, so turning toward the ping centres it; a
        // target behind sits hard to its side. R1 is read as the yaw in degrees, 0 facing east and
        // 90 north as Compass counts. The HUD's coords carry no facing, so there the x offset alone
        // is used; 600 units east gives 0.5.
        float pan = Math.Clamp(offX / FullPanOffset, -1f, 1f);
        if (have3d)
        {
            float yaw = p.R1 * MathF.PI / 180f;
            pan = Math.Clamp((offX * MathF.Sin(yaw) - offY * MathF.Cos(yaw)) / FullPanOffset, -1f, 1f);
            if (offX * MathF.Cos(yaw) + offY * MathF.Sin(yaw) < 0f) pan = pan < 0f ? -1f : 1f;
        }
        // Height from the same struct; the HUD's 2D coords carry none.
        float semi = Math.Clamp(offZ / FullPitchOffset, -1f, 1f) * MaxSemitones;
        if (!have3d) semi = 0f; // no height means nothing to tell up from down; do not pretend

        // Maps distance onto 0..1 between arrival and max range, e.g. at 1640 units engagement is
        // 1 - 1360/2720 = 0.5, so the ping interval is 1.9 - 1.74*0.5 = 1.03 s.
        float engagement = 1f - (bestDist - ArriveRange) / (MaxRange - ArriveRange);
        engagement = Math.Clamp(engagement, 0f, 1f);
        float interval = PingIntervalFar + (PingIntervalNear - PingIntervalFar) * engagement;
        // Only swell near the end (square root keeps most of the travel at a comfortable level).
        float volume = MinAudible + (1f - MinAudible) * MathF.Sqrt(engagement);

        _pingTimer -= dt;
        if (_pingTimer <= 0f)
        {
            // The timer is set, not added to, so a long frame drops the remainder rather than
            // firing a burst of catch-up pings.
            _pingTimer = interval;
            sonar.PlayItem(pan, semi, volume);
        }

        // Tell the player which object they are now heading for, and again
        // if they wander well off the line. "East, 740" reads as a place to
        // aim at rather than "walk closer".
        bool changed = best != _lastTargetIndex;
        // Drift compares distance only, not direction, and reuses the 400-unit height scale as its
        // threshold. It never fires before the first announcement, since _lastSpokenDist is -1
        // until then.
        bool drifted = _lastSpokenDist > 0f && MathF.Abs(bestDist - _lastSpokenDist) > FullPitchOffset;
        if (changed || drifted)
        {
            _lastTargetIndex = best;
            _lastSpokenDist = bestDist;
            PendingSpeech = $"{Compass(offX, offY)}, {(int)bestDist}{Height(offZ, have3d)}";
        }
    }

    private static string Compass(float ox, float oy)
    {
        var a = MathF.Atan2(oy, ox) * 180f / MathF.PI;
        if (a < 0) a += 360f;
        return new[] { "east", "north east", "north", "north west", "west", "south west", "south", "south east" }
            // Rounding to the nearest 45 degrees puts each name in a 45-degree wedge centred on
            // it; an angle near 360 rounds to 8, and the modulo wraps it back to east. Positive y
            // is taken as north.
            [((int)MathF.Round(a / 45f)) % 8];
    }

    private static string Height(float oz, bool haveHeight)
    {
        if (!haveHeight) return "";
        // Within 150 units of the player's height nothing is said, so small terrain differences
        // stay quiet.
        return oz > 150f ? ", above" : oz < -150f ? ", below" : "";
    }
}
