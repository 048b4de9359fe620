/*
 * Reads collision spheres and the player's position out of the game's live memory, starting from a
 * global pointer stored at a fixed offset from the module base, and writes a diagnostic census
 * file. Each entry in the world's array pairs an object pointer with an id and a generation. An
 * entry is used only when its generation matches the stamp held for that id in a global table.
 * TryReadSpheres tries the offset that worked last time, then the fixed container offset, then a
 * sweep of the singleton, and caches whichever succeeds in _resolvedOffset. WriteCensus reuses
 * these readers and adds raw hex dumps for inspection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MK11AccessKit.Core;

namespace MK11AccessKit.Games.MK11
{
    /// <summary>
    /// Its only state is the cached entry-array offset. Every call re-reads game memory, so results
    /// reflect the moment of the call.
    /// </summary>
    internal sealed class KryptWorld
    {
        /// <summary>
        /// Both RVAs are added to SigScan.BaseAddress, so they are offsets inside the module rather
        /// than absolute addresses.
        /// </summary>
        const long RVA_SINGLETON  = 0x34B07A0;
        const long RVA_GEN_TABLE  = 0x363E4B8;
        const int OFF_CONTAINER = 0xF40;
        /// <summary>
        /// Inside a container, a pointer, a 32-bit count and a 32-bit capacity sit at these three
        /// offsets.
        /// </summary>
        const int OFF_ARRAY = 0x18;
        const int OFF_COUNT = 0x20;
        const int OFF_CAPACITY = 0x24;
        /// <summary>
        /// Each entry is 16 bytes: the object pointer at +0, a 32-bit id at +8 and a 32-bit
        /// generation at +12.
        /// </summary>
        const int ENTRY_STRIDE = 0x10;

        const int OFF_OBJ_XFORM = 0x20;
        const int OFF_OBJ_HASPOS = 0x40;
        const int OFF_OBJ_RADIUS = 0x20C;
        const int OFF_XFORM_POS = 0x118;
        const int OFF_XFORM_ROT = 0x124;

        /// <summary>
        /// The player handle at this offset uses the same 16-byte pointer, id and generation layout
        /// as an array entry.
        /// </summary>
        const int OFF_PLAYER = 0xC88;

        /// <summary>
        /// Ids at or above this are rejected before the generation table is indexed, which keeps
        /// stamp reads within MAX_ID * 4 bytes of the table start.
        /// </summary>
        const int MAX_ID = 6000;
        /// <summary>
        /// Counts or capacities above this are treated as garbage rather than as a real array.
        /// </summary>
        const int MaxEntries  = 200_000;

        /// <summary>
        /// Returns the singleton pointer, or 0 when its slot is unreadable. The slot and raw
        /// outputs are always filled for the census, and raw stays 0 when the slot can't be read.
        /// </summary>
        nint ReadSingleton(out nint slot, out long raw)
        {
            slot = SigScan.BaseAddress + (nint)RVA_SINGLETON;
            raw = 0;
            if (!SafeMemory.IsReadable(slot, 8)) return 0;
            raw = Marshal.ReadInt64(slot);
            return (nint)raw;
        }

        /// <summary>
        /// Returns true only when into holds at least one sphere. totalEntries is the count field
        /// of the array that was used, and skipped counts rejected entries. Each attempt clears
        /// into first.
        /// </summary>
        public bool TryReadSpheres(List<Sphere> into, out int totalEntries, out int skipped)
        {
            totalEntries = 0;
            skipped = 0;

            nint s = ReadSingleton(out _, out _);
            if (s == 0) return false;

            // Fast path: an offset that yielded spheres before is tried first, so the sweep runs
            // only once that offset stops working.
            if (_resolvedOffset >= 0 && TryAt(s, _resolvedOffset, into, out totalEntries, out skipped))
                return true;

            if (TryAt(s, OFF_CONTAINER, into, out totalEntries, out skipped))
            {
                // Logging happens only when the resolved offset changes, so repeated calls stay
                // quiet.
                if (_resolvedOffset != OFF_CONTAINER)
                    Logger.Info("Krypt", $"entry array resolved at +0x{OFF_CONTAINER:X} (hard-coded)");
                _resolvedOffset = OFF_CONTAINER;
                return true;
            }

            // The last probe length that passes becomes the readable span handed to Sweep. For
            // example, if lengths up to 0x800 pass and the larger ones fail, readable is 0x800.
            int readable = 0;
            foreach (int len in new[] { 0x100, 0x400, 0x800, 0xF68, 0x2000, 0x8000 })
                if (SafeMemory.IsReadable(s, len)) readable = len;

            // Candidates come in ascending offset order, and the first one whose full read gives a
            // live sphere wins. A full read is needed because Sweep checks at most the first 0x40
            // entries.
            foreach (var c in Sweep(s, readable))
            {
                into.Clear();
                if (ReadFrom(c.Array, c.Count, into, out totalEntries, out skipped) && into.Count > 0)
                {
                    if (_resolvedOffset != c.Offset)
                        Logger.Info("Krypt", $"entry array resolved by sweep at +0x{c.Offset:X4} " +
                                             $"(count={c.Count} live={into.Count})");
                    _resolvedOffset = c.Offset;
                    return true;
                }
            }

            // Resetting to -1 makes the next call skip the fast path.
            _resolvedOffset = -1;
            return false;
        }

        /// <summary>
        /// Reads the container at s + off as {ptr, count} at +0 and +8 first. If that count is out
        /// of range, it reads the layout at +OFF_ARRAY and +OFF_COUNT instead.
        /// </summary>
        bool TryAt(nint s, int off, List<Sphere> into, out int totalEntries, out int skipped)
        {
            totalEntries = 0;
            skipped = 0;
            into.Clear();
            if (!SafeMemory.IsReadable(s + off, ENTRY_STRIDE)) return false;

            nint arr = (nint)Marshal.ReadInt64(s + off);
            int count = Marshal.ReadInt32(s + off + 8);
            if (count <= 0 || count > MaxEntries)
            {
                // The second layout reaches the capacity field, so a longer readable span is
                // required before reading it.
                if (!SafeMemory.IsReadable(s + off, OFF_CAPACITY + 4)) return false;
                arr = (nint)Marshal.ReadInt64(s + off + OFF_ARRAY);
                count = Marshal.ReadInt32(s + off + OFF_COUNT);
            }

            if (!ReadFrom(arr, count, into, out totalEntries, out skipped)) return false;
            // A readable array whose entries are all rejected still counts as failure, so the
            // caller moves on to the next option.
            return into.Count > 0;
        }

        /// <summary>
        /// Returns false only for an out-of-range count or an unreadable first entry. An array
        /// where every entry is skipped returns true and adds nothing. It appends to into without
        /// clearing it, so callers clear it first.
        /// </summary>
        bool ReadFrom(nint arr, int count, List<Sphere> into, out int totalEntries, out int skipped)
        {
            totalEntries = count;
            skipped = 0;
            if (count <= 0 || count > MaxEntries) return false;
            if (!SafeMemory.IsReadable(arr, ENTRY_STRIDE)) return false;

            nint genTable = SigScan.BaseAddress + (nint)RVA_GEN_TABLE;

            for (int i = 0; i < count; i++)
            {
                // Entries are contiguous, so for example entry 3 sits at arr + 0x30.
                nint entry = arr + i * ENTRY_STRIDE;
                if (!SafeMemory.IsReadable(entry, ENTRY_STRIDE)) { skipped++; continue; }

                nint obj = (nint)Marshal.ReadInt64(entry);
                if (obj == 0) { skipped++; continue; }

                uint id = (uint)Marshal.ReadInt32(entry + 8);
                int gen = Marshal.ReadInt32(entry + 12);
                if (id >= MAX_ID) { skipped++; continue; }

                // An id of 10 reads its stamp at genTable + 40. A stamp that differs from gen
                // marks the handle as stale, and the entry is skipped without touching obj.
                nint stamp = genTable + (nint)(id * 4);
                if (!SafeMemory.IsReadable(stamp, 4) || Marshal.ReadInt32(stamp) != gen)
                { skipped++; continue; }

                if (!TryReadSphere(obj, out var sp)) { skipped++; continue; }
                into.Add(sp);
            }
            return true;
        }

        /// <summary>
        /// Builds a sphere from the position in the object's transform and the radius stored on the
        /// object itself.
        /// </summary>
        static bool TryReadSphere(nint obj, out Sphere sphere)
        {
            sphere = default;
            // 0x210 covers the 4-byte radius at OFF_OBJ_RADIUS, which ends exactly at 0x210.
            if (!SafeMemory.IsReadable(obj, 0x210)) return false;

            int hasPos = Marshal.ReadInt32(obj + OFF_OBJ_HASPOS);
            // A zero flag means the object has no position, so it yields no sphere.
            if (hasPos == 0) return false;

            nint xform = (nint)Marshal.ReadInt64(obj + OFF_OBJ_XFORM);
            // Checking OFF_XFORM_ROT bytes covers the three position floats, since they end
            // exactly where the rotation starts.
            if (!SafeMemory.IsReadable(xform, OFF_XFORM_ROT)) return false;

            float x = ReadFloat(xform + OFF_XFORM_POS);
            float y = ReadFloat(xform + OFF_XFORM_POS + 4);
            float z = ReadFloat(xform + OFF_XFORM_POS + 8);
            float r = ReadFloat(obj + OFF_OBJ_RADIUS);

            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(r)) return false;

            // VtableRva stays 0 when the first qword does not point inside the module, so every
            // such object lands in the histogram's 0 bucket.
            long vt = 0;
            long vtablePtr = Marshal.ReadInt64(obj);
            if (vtablePtr >= SigScan.BaseAddress.ToInt64() && vtablePtr < SigScan.ModuleEnd.ToInt64())
                vt = vtablePtr - SigScan.BaseAddress.ToInt64();

            sphere = new Sphere(x, y, z, r, vt, obj);
            return true;
        }

        /// <summary>
        /// Applies the same handle check as array entries, then reads position and rotation. The
        /// 0x48 check covers the flag at OFF_OBJ_HASPOS, and the 0x130 check covers the three
        /// rotation floats ending at 0x124 + 12.
        /// </summary>
        public bool TryReadPlayer(out PlayerState st)
        {
            st = default;
            nint s = ReadSingleton(out _, out _);
            if (s == 0 || !SafeMemory.IsReadable(s + OFF_PLAYER, ENTRY_STRIDE)) return false;

            nint obj = (nint)Marshal.ReadInt64(s + OFF_PLAYER);
            if (obj == 0) return false;

            uint id = (uint)Marshal.ReadInt32(s + OFF_PLAYER + 8);
            int gen = Marshal.ReadInt32(s + OFF_PLAYER + 12);
            if (id >= MAX_ID) return false;

            nint stamp = SigScan.BaseAddress + (nint)RVA_GEN_TABLE + (nint)(id * 4);
            if (!SafeMemory.IsReadable(stamp, 4) || Marshal.ReadInt32(stamp) != gen) return false;

            if (!SafeMemory.IsReadable(obj, 0x48)) return false;
            if (Marshal.ReadInt32(obj + OFF_OBJ_HASPOS) == 0) return false;
            nint xform = (nint)Marshal.ReadInt64(obj + OFF_OBJ_XFORM);
            if (!SafeMemory.IsReadable(xform, 0x130)) return false;

            float x = ReadFloat(xform + OFF_XFORM_POS);
            float y = ReadFloat(xform + OFF_XFORM_POS + 4);
            float z = ReadFloat(xform + OFF_XFORM_POS + 8);
            float a = ReadFloat(xform + OFF_XFORM_ROT);
            float b = ReadFloat(xform + OFF_XFORM_ROT + 4);
            float c = ReadFloat(xform + OFF_XFORM_ROT + 8);
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(a) || !Finite(b) || !Finite(c)) return false;

            st = new PlayerState(x, y, z, a, b, c);
            return true;
        }

        /// <summary>
        /// Reinterprets the 32 raw bits as a float without any numeric conversion.
        /// </summary>
        static float ReadFloat(nint p) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(p));
        /// <summary>
        /// Rejects NaN and both infinities, so unreadable or garbage values are not reported as
        /// coordinates.
        /// </summary>
        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>
        /// Writes the report to path on every return path, including the early exits, and returns a
        /// short status string. Calling it also updates _resolvedOffset through TryReadSpheres.
        /// </summary>
        public string WriteCensus(string path, string hudCoords, string hudArea)
        {
            var sb = new StringBuilder(1 << 16);

            sb.AppendLine("# MK11 Krypt collision census");
            sb.AppendLine($"# taken       : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine($"# HUD coords  : {hudCoords}");
            sb.AppendLine($"# HUD area    : {hudArea}");
            sb.AppendLine($"# module base : 0x{SigScan.BaseAddress.ToInt64():X}");
            sb.AppendLine($"# module end  : 0x{SigScan.ModuleEnd.ToInt64():X}");

            nint singleton = ReadSingleton(out nint singletonSlot, out long rawPtr);
            sb.AppendLine($"# singleton slot : 0x{singletonSlot.ToInt64():X} (RVA 0x{RVA_SINGLETON:X})");
            sb.AppendLine($"# singleton raw  : 0x{rawPtr:X}");

            if (singleton == 0)
            {
                sb.AppendLine("# VERDICT: singleton pointer is NULL or its slot is unreadable.");
                sb.AppendLine("#   -> the global is not populated in this game mode, or the RVA is wrong.");
                File.WriteAllText(path, sb.ToString());
                return "singleton null - see census file";
            }

            int readable = 0;
            // Uses the same probe as TryReadSpheres but adds OFF_CONTAINER, so the report shows
            // whether the container offset lies inside readable memory.
            foreach (int len in new[] { 0x100, 0x400, 0x800, OFF_CONTAINER, 0xF68, 0x2000, 0x8000 })
                if (SafeMemory.IsReadable(singleton, len)) readable = len;
            sb.AppendLine($"# singleton readable for at least 0x{readable:X} bytes");

            if (TryReadPlayer(out var pl))
                sb.AppendLine($"# PLAYER      : pos=({pl.X:F2},{pl.Y:F2},{pl.Z:F2})  " +
                              $"rot=({pl.R0:F4},{pl.R1:F4},{pl.R2:F4})");
            else
                sb.AppendLine("# PLAYER      : unavailable (handle at +0xC88 did not validate)");

            // This dump reads only the OFF_ARRAY, OFF_COUNT and OFF_CAPACITY layout, not the {ptr,
            // count} pair at +0 that TryAt tries first.
            if (SafeMemory.IsReadable(singleton + OFF_CONTAINER, OFF_CAPACITY + 4))
            {
                nint arr = (nint)Marshal.ReadInt64(singleton + OFF_CONTAINER + OFF_ARRAY);
                int count = Marshal.ReadInt32(singleton + OFF_CONTAINER + OFF_COUNT);
                int cap = Marshal.ReadInt32(singleton + OFF_CONTAINER + OFF_CAPACITY);
                sb.AppendLine($"# container @ +0x{OFF_CONTAINER:X}: array=0x{arr.ToInt64():X} count={count} capacity={cap}");
                sb.AppendLine($"#   array readable: {SafeMemory.IsReadable(arr, ENTRY_STRIDE)}");
            }
            else
                sb.AppendLine($"# container @ +0x{OFF_CONTAINER:X}: NOT READABLE");

            sb.AppendLine("#");
            sb.AppendLine("# auto-locate sweep: offsets where {ptr, int count, int capacity} looks like a");
            sb.AppendLine("# live entry array (0 < count <= capacity, array readable, entries validate)");
            var found = Sweep(singleton, readable);
            if (found.Count == 0) sb.AppendLine("#   (no candidates found)");
            foreach (var c in found)
                sb.AppendLine($"#   +0x{c.Offset:X4}  array=0x{c.Array.ToInt64():X} count={c.Count} cap={c.Capacity} liveEntries={c.LiveEntries}");

            sb.AppendLine("#");
            // Rows of 16 bytes run from 0x40 before the container to 0x60 after it, so the rows
            // are +0xF00 through +0xF90.
            sb.AppendLine($"# hex window, singleton +0x{OFF_CONTAINER - 0x40:X}..+0x{OFF_CONTAINER + 0x60:X}");
            for (int off = OFF_CONTAINER - 0x40; off < OFF_CONTAINER + 0x60; off += ENTRY_STRIDE)
            {
                if (!SafeMemory.IsReadable(singleton + off, ENTRY_STRIDE)) { sb.AppendLine($"#   +0x{off:X4}  <unreadable>"); continue; }
                var line = new StringBuilder($"#   +0x{off:X4} ");
                for (int i = 0; i < ENTRY_STRIDE; i++)
                    line.Append(Marshal.ReadByte(singleton + off + i).ToString("X2")).Append(i == 7 ? "  " : " ");
                line.Append(" | q0=0x").Append(Marshal.ReadInt64(singleton + off).ToString("X"));
                line.Append(" q1=0x").Append(Marshal.ReadInt64(singleton + off + 8).ToString("X"));
                sb.AppendLine(line.ToString());
            }

            var spheres = new List<Sphere>();
            bool ok = TryReadSpheres(spheres, out int total, out int skipped);

            // Reached only after TryReadSpheres failed, which already ran its own first-match
            // sweep. This fallback instead picks the candidate with the most live entries, and on
            // a tie the lowest offset wins because the comparison is strict.
            if (!ok && found.Count > 0)
            {
                var best = found[0];
                foreach (var c in found) if (c.LiveEntries > best.LiveEntries) best = c;
                sb.AppendLine("#");
                sb.AppendLine($"# hard-coded offset failed; using swept candidate +0x{best.Offset:X}");
                spheres.Clear();
                ok = ReadFrom(best.Array, best.Count, spheres, out total, out skipped) && spheres.Count > 0;
            }

            if (!ok)
            {
                sb.AppendLine("# VERDICT: no usable entry array. See the sweep and hex window above.");
                File.WriteAllText(path, sb.ToString());
                return "no entry array - see census file";
            }

            AppendRanges(sb, spheres);
            sb.AppendLine($"# entries     : {total} total, {spheres.Count} live, {skipped} skipped");

            // Counts spheres per VtableRva, incrementing an existing key or inserting it with 1.
            var byVt = new Dictionary<long, int>();
            foreach (var sp in spheres) byVt[sp.VtableRva] = byVt.TryGetValue(sp.VtableRva, out int n) ? n + 1 : 1;
            sb.AppendLine("#");
            sb.AppendLine("# vtable histogram (RVA -> count); match against Ghidra vftable symbols");
            foreach (var kv in byVt)
                sb.AppendLine($"#   vtable RVA 0x{kv.Key:X8}  x{kv.Value}");

            sb.AppendLine("#");
            // Sorts a copy by squared distance in X and Y only, ignoring Z. Squaring keeps the
            // same order without a square root per comparison.
            if (TryReadPlayer(out var pp))
            {
                var sorted = new List<Sphere>(spheres);
                sorted.Sort((a, b) =>
                {
                    float da = (a.X - pp.X) * (a.X - pp.X) + (a.Y - pp.Y) * (a.Y - pp.Y);
                    float db = (b.X - pp.X) * (b.X - pp.X) + (b.Y - pp.Y) * (b.Y - pp.Y);
                    return da.CompareTo(db);
                });
                sb.AppendLine("#");
                sb.AppendLine("# raw bytes of the 6 objects nearest the player (diff these across a chest opening)");
                // Dumps at most six objects, or fewer when fewer spheres exist.
                for (int k = 0; k < sorted.Count && k < 6; k++)
                {
                    var sp = sorted[k];
                    float d = MathF.Sqrt((sp.X - pp.X) * (sp.X - pp.X) + (sp.Y - pp.Y) * (sp.Y - pp.Y));
                    sb.AppendLine($"#  [{k}] dist={d:F0} pos=({sp.X:F0},{sp.Y:F0},{sp.Z:F0}) vt=0x{sp.VtableRva:X8}");
                    // 0x120 bytes per object, in 18 rows of 16.
                    for (int off = 0; off < 0x120; off += ENTRY_STRIDE)
                    {
                        if (!SafeMemory.IsReadable(sp.Obj + off, ENTRY_STRIDE)) { sb.AppendLine($"#      +0x{off:X3} <unreadable>"); continue; }
                        var line = new StringBuilder($"#      +0x{off:X3} ");
                        for (int i = 0; i < ENTRY_STRIDE; i++)
                            line.Append(Marshal.ReadByte(sp.Obj + off + i).ToString("X2")).Append(i == 7 ? "  " : " ");
                        sb.AppendLine(line.ToString());
                    }
                }
                sb.AppendLine("#");
            }

            // The invariant culture keeps the decimal separator a dot whatever the machine locale,
            // and rows end in '\n' rather than the platform newline.
            sb.AppendLine("# columns     : x y z radius vtableRva");
            foreach (var sp in spheres)
                sb.Append(sp.X.ToString("F2", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(sp.Y.ToString("F2", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(sp.Z.ToString("F2", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(sp.R.ToString("F2", CultureInfo.InvariantCulture)).Append(' ')
                  .Append("0x").Append(sp.VtableRva.ToString("X8")).Append('\n');

            File.WriteAllText(path, sb.ToString());
            return $"{spheres.Count} spheres of {total} entries";
        }

        /// <summary>
        /// Slides a 16-byte window over the first min(readable, 0x4000) bytes in 8-byte steps and
        /// treats each window as {ptr, count, capacity}. A window qualifies when count is
        /// 1..MaxEntries, capacity lies between count and MaxEntries, and the pointer is readable.
        /// </summary>
        List<Candidate> Sweep(nint s, int readable)
        {
            var found = new List<Candidate>();
            int span = Math.Min(readable, 0x4000);
            nint genTable = SigScan.BaseAddress + (nint)RVA_GEN_TABLE;
            for (int off = 0; off + ENTRY_STRIDE <= span; off += 8)
            {
                if (!SafeMemory.IsReadable(s + off, ENTRY_STRIDE)) continue;
                nint arr = (nint)Marshal.ReadInt64(s + off);
                int count = Marshal.ReadInt32(s + off + 8);
                int cap = Marshal.ReadInt32(s + off + 12);
                if (count <= 0 || count > MaxEntries || cap < count || cap > MaxEntries) continue;
                if (!SafeMemory.IsReadable(arr, ENTRY_STRIDE)) continue;

                // Probes up to 64 entries using the same id and generation checks as ReadFrom plus
                // IsLiveObject. The first unreadable entry ends the probe.
                int probe = Math.Min(count, 0x40);
                int live = 0;
                for (int i = 0; i < probe; i++)
                {
                    nint entry = arr + i * ENTRY_STRIDE;
                    if (!SafeMemory.IsReadable(entry, ENTRY_STRIDE)) break;
                    nint obj = (nint)Marshal.ReadInt64(entry);
                    if (obj == 0) continue;
                    uint id = (uint)Marshal.ReadInt32(entry + 8);
                    if (id >= MAX_ID) continue;
                    nint stamp = genTable + (nint)(id * 4);
                    if (!SafeMemory.IsReadable(stamp, 4)) continue;
                    if (Marshal.ReadInt32(stamp) != Marshal.ReadInt32(entry + 12)) continue;
                    if (!SafeMemory.IsLiveObject(obj)) continue;
                    live++;
                }

                // At least two live entries are needed, so a single matching entry is not enough.
                // The scan stops once 40 candidates are collected.
                if (live >= 2)
                    found.Add(new Candidate(off, arr, count, cap, live));
                if (found.Count >= 40) break;
            }
            return found;
        }

        /// <summary>
        /// Writes nothing when the list is empty, so no sentinel min or max values ever reach the
        /// report.
        /// </summary>
        static void AppendRanges(StringBuilder sb, List<Sphere> spheres)
        {
            if (spheres.Count == 0) return;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            float minR = float.MaxValue, maxR = float.MinValue;
            foreach (var s in spheres)
            {
                if (s.X < minX) minX = s.X; if (s.X > maxX) maxX = s.X;
                if (s.Y < minY) minY = s.Y; if (s.Y > maxY) maxY = s.Y;
                if (s.Z < minZ) minZ = s.Z; if (s.Z > maxZ) maxZ = s.Z;
                if (s.R < minR) minR = s.R; if (s.R > maxR) maxR = s.R;
            }
            sb.AppendLine($"# X range     : {minX:F1} .. {maxX:F1}  (span {maxX - minX:F1})");
            sb.AppendLine($"# Y range     : {minY:F1} .. {maxY:F1}  (span {maxY - minY:F1})");
            sb.AppendLine($"# Z range     : {minZ:F1} .. {maxZ:F1}  (span {maxZ - minZ:F1})");
            sb.AppendLine($"# radius      : {minR:F1} .. {maxR:F1}");
        }

        /// <summary>
        /// -1 means no offset is cached. Otherwise it holds the container offset that last produced
        /// spheres.
        /// </summary>
        int _resolvedOffset = -1;

        /// <summary>
        /// Obj keeps the object address so the census can dump raw bytes near the player.
        /// </summary>
        internal readonly struct Sphere
        {
            public readonly float X, Y, Z, R;
            public readonly long VtableRva;
            public readonly nint Obj;
            public Sphere(float x, float y, float z, float r, long vt, nint obj) { X = x; Y = y; Z = z; R = r; VtableRva = vt; Obj = obj; }
        }

        /// <summary>
        /// One sweep hit: where the container sits, what it holds, and how many probed entries
        /// passed validation.
        /// </summary>
        readonly struct Candidate
        {
            public readonly int Offset;
            public readonly nint Array;
            public readonly int Count, Capacity, LiveEntries;
            public Candidate(int off, nint arr, int c, int cap, int live) { Offset = off; Array = arr; Count = c; Capacity = cap; LiveEntries = live; }
        }

        /// <summary>
        /// R0 to R2 are the three floats read from OFF_XFORM_ROT in the player's transform.
        /// </summary>
        internal readonly struct PlayerState
        {
            public readonly float X, Y, Z, R0, R1, R2;
            public PlayerState(float x, float y, float z, float r0, float r1, float r2) { X = x; Y = y; Z = z; R0 = r0; R1 = r1; R2 = r2; }
        }
    }
}
