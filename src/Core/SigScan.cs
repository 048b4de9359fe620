using System;
using System.Diagnostics;

namespace MK11AccessKit.Core;

/// <summary>
/// Byte-signature scan of the game's main module.
/// </summary>
internal static class SigScan
{
    private static nuint _base;
    private static int _size;
    private static bool _ready;

    /// <summary>The game module's base, for bounds checks elsewhere.</summary>
    public static nint BaseAddress => (nint)_base;

    /// <summary>
    /// One past the last byte of the image. Together with BaseAddress it forms a half-open range.
    /// </summary>
    public static nint ModuleEnd => (nint)_base + _size;

    public static void Initialize()
    {
        var mod = Process.GetCurrentProcess().MainModule;
        if (mod == null)
        {
            Logger.Info("SigScan", "FAILED: no main module");
            return;
        }

        _base = (nuint)mod.BaseAddress;
        _size = mod.ModuleMemorySize;
        // Find and AtRva return 0 until this has run.
        _ready = true;

        Logger.Info("SigScan", $"base=0x{_base:X16} size=0x{_size:X}");
    }

    public static unsafe nuint Find(string name, string pattern)
    {
        if (!_ready)
        {
            Logger.Info("SigScan", "not initialized, cannot scan " + name);
            return 0;
        }

        // A pattern is space-separated hex bytes with "??" as a wildcard, such as "48 8B ?? 05". A
        // token that is not hex makes Convert.ToByte throw to the caller.
        var tokens = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var bytes = new byte[tokens.Length];
        var mask = new bool[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i] == "??")
            {
                mask[i] = false;
            }
            else
            {
                bytes[i] = Convert.ToByte(tokens[i], 16);
                mask[i] = true;
            }
        }

        byte* data = (byte*)_base;
        int last = _size - tokens.Length;
        // Scanning runs upward from the base, and the first match wins. There is no check for
        // later duplicates.
        for (int i = 0; i <= last; i++)
        {
            bool hit = true;
            for (int j = 0; j < tokens.Length; j++)
            {
                if (mask[j] && data[i + j] != bytes[j])
                {
                    hit = false;
                    break;
                }
            }
            if (hit)
            {
                nuint addr = _base + (nuint)i;
                Logger.Info("SigScan", $"HIT {name} @ 0x{addr:X16} (rva 0x{i:X})");
                return addr;
            }
        }

        Logger.Info("SigScan", "MISS " + name);
        return 0;
    }

    /// <summary>
    /// Resolves a function at a known image relative address.
    ///
    /// Use this only for addresses verified against a real binary. A signature scan
    /// where the first match is taken as correct has already produced a wrong hook
    /// address once in this project, and a wrong hook address is worse than none.
    /// The expected bytes are checked too, so this fails loudly if the image changes.
    /// </summary>
    public static unsafe nuint AtRva(string name, long rva, string expect)
    {
        if (!_ready)
        {
            Logger.Info("SigScan", "not initialized, cannot resolve " + name);
            return 0;
        }

        // The rva must fall inside the module image.
        if (rva < 0 || rva >= _size)
        {
            Logger.Info("SigScan", $"{name}: rva 0x{rva:X} out of range");
            return 0;
        }

        nuint addr = _base + (nuint)rva;
        byte* p = (byte*)addr;

        var tokens = expect.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Bytes are compared from the rva onward, and "??" skips one byte.
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i] == "??") continue;
            byte want = Convert.ToByte(tokens[i], 16);
            if (p[i] != want)
            {
                Logger.Info("SigScan", $"{name}: byte mismatch at +{i} (image changed?) — skipping");
                return 0;
            }
        }

        Logger.Info("SigScan", $"{name} @ 0x{addr:X16} (rva 0x{rva:X}) verified");
        return addr;
    }

    /// <summary>Scans, then resolves a rel32 at an op-offset into the match.</summary>
    public static unsafe nuint FindFollowRel32(string name, string pattern, int opOffset)
    {
        nuint match = Find(name, pattern);
        if (match == 0) return 0;

        nint opAddr = (nint)match + opOffset;
        // The rel32 follows the one-byte opcode at opOffset. The target is the next instruction
        // plus rel, so E8 at 0x1000 with rel 0x20 gives 0x1025. A negative rel wraps through nuint
        // and subtracts.
        int rel = *(int*)(opAddr + 1);
        return (nuint)opAddr + 5 + (nuint)rel;
    }
}
