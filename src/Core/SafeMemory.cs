using System;
using System.Runtime.InteropServices;

namespace MK11AccessKit.Core;

/// <summary>
/// Reads that refuse a bad pointer instead of throwing.
///
/// An access violation inside Present or CalcCanvas is what killed the game, and
/// Present calls the theme provider for every zone and resolves the focus label
/// for every menu every frame. A single unreadable pointer there ends the process.
///
/// Win32 only, so this project needs no dependency the loader does not already have.
/// </summary>
internal static class SafeMemory
{
    const uint MEM_COMMIT = 0x1000;
    const uint PAGE_READABLE_MASK =
        0x02 |   // PAGE_READONLY
        0x04 |   // PAGE_READWRITE
        0x20 |   // PAGE_EXECUTE_READ
        0x40;    // PAGE_EXECUTE_READWRITE

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQuery(nint lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, nuint dwLength);

    public static bool IsReadable(nint p, int size)
    {
        if (p == nint.Zero || size <= 0) return false;

        // VirtualQuery returns the number of bytes written. Zero means the address is in no region
        // it can describe.
        if (VirtualQuery(p, out var mbi, (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>()) == nuint.Zero)
            return false;

        if (mbi.State != MEM_COMMIT) return false;
        // Only these four protections count. Write-copy, execute-only and no-access pages all
        // return false.
        if ((mbi.Protect & PAGE_READABLE_MASK) == 0) return false;

        long end = mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64();
        // The whole read must fit in the one region found. With a region ending at base+0x1000, p
        // = base+0xFFC and size 8 returns false, even if the next region is readable.
        return p.ToInt64() + size <= end;
    }

    /// <summary>
    /// A pointer into this process whose first field looks like a real vtable.
    /// A callback carrying one of these is a live object. One carrying anything else
    /// is a different message passed the same router slot.
    /// </summary>
    public static bool IsLiveObject(nint p, long vtableLow, long vtableHigh)
    {
        if (!IsReadable(p, 8)) return false;

        // The first 8 bytes are taken as the vtable pointer. The range is half-open: low is
        // included, high is not.
        long vt = Marshal.ReadInt64(p);
        return vt >= vtableLow && vt < vtableHigh;
    }

    /// <summary>
    /// Bounds are the game module image. Before SigScan.Initialize both are zero, so this always
    /// returns false.
    /// </summary>
    public static bool IsLiveObject(nint p) =>
        IsLiveObject(p, SigScan.BaseAddress, SigScan.ModuleEnd);
}
